/*
 * Stores parsed replay matches in SQLite, along with import status, replays held back from
 * automatic processing, custom replay names, and player lists that raise one-time alerts. Each
 * public method opens its own short-lived connection from the stored connection string and
 * disposes it before returning. The constructor must run first, because it creates the tables and
 * runs the one-time migrations. Save writes a full JSON payload and a lighter summary, and only
 * when a row really changes does it rebuild the replay_players index. ListMembers,
 * ReplaysWithPlayer and ClaimListEncounters all read that index or the player lists built on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
namespace FNReplayStats;
public sealed class Database
{
    /// <summary>
    /// Only the connection string is kept; Open builds a fresh connection from it on every call.
    /// </summary>
    private readonly string connectionString;

    public Database(string path)
    {
        // The builder quotes the file path, so a path containing separators such as semicolons
        // cannot break the connection string.
        connectionString = new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        using SqliteConnection db = Open();
        using SqliteCommand c = db.CreateCommand();
        // WAL mode is stored in the database file, and it lets readers keep going while a write is
        // in progress. The UNIQUE fingerprint means the same replay content can exist under only
        // one id.
        c.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS matches(id TEXT PRIMARY KEY, fingerprint TEXT NOT NULL UNIQUE, played TEXT NOT NULL, payload TEXT NOT NULL, summary TEXT); CREATE TABLE IF NOT EXISTS imports(path TEXT PRIMARY KEY, state TEXT NOT NULL, message TEXT NOT NULL, updated TEXT NOT NULL);";
        c.ExecuteNonQuery();
        c.CommandText = "CREATE TABLE IF NOT EXISTS stopped_replays(path TEXT PRIMARY KEY,length INTEGER NOT NULL,write TEXT NOT NULL);"; c.ExecuteNonQuery();
        // CREATE TABLE IF NOT EXISTS leaves an older matches table unchanged, so a missing summary
        // column is detected and added here.
        c.CommandText = "SELECT COUNT(*) FROM pragma_table_info('matches') WHERE name='summary'";
        if ((long)c.ExecuteScalar()! == 0) { c.CommandText = "ALTER TABLE matches ADD COLUMN summary TEXT"; c.ExecuteNonQuery(); }
        c.CommandText = "CREATE TABLE IF NOT EXISTS replay_names(id TEXT PRIMARY KEY,name TEXT NOT NULL);"; c.ExecuteNonQuery();
        // This must run after matches exists, because the replay_players backfill reads from it.
        InitializePlayerLists(db);
    }

    private SqliteConnection Open() { var c = new SqliteConnection(connectionString); c.Open(); return c; }
    /// <summary>
    /// A replay counts as stopped only if its path, size and write time all still match. If the
    /// file grows or is rewritten, this returns false again. The time is compared as its "O" text,
    /// so the DateTime must carry the same Kind it had when stored.
    /// </summary>
    public bool IsStopped(string path,long length,DateTime write){using SqliteConnection db=Open();using SqliteCommand m=db.CreateCommand();m.CommandText="SELECT COUNT(*) FROM stopped_replays WHERE path=$p AND length=$l AND write=$w";m.Parameters.AddWithValue("$p",path);m.Parameters.AddWithValue("$l",length);m.Parameters.AddWithValue("$w",write.ToString("O"));return (long)m.ExecuteScalar()!>0;}
    /// <summary>
    /// The upsert keeps one row per path and replaces the recorded size and time.
    /// </summary>
    public void StopAutomatic(string path,long length,DateTime write){using SqliteConnection db=Open();using SqliteCommand m=db.CreateCommand();m.CommandText="INSERT INTO stopped_replays VALUES($p,$l,$w) ON CONFLICT(path) DO UPDATE SET length=$l,write=$w";m.Parameters.AddWithValue("$p",path);m.Parameters.AddWithValue("$l",length);m.Parameters.AddWithValue("$w",write.ToString("O"));m.ExecuteNonQuery();}
    public void ResumeAutomatic(string path){using SqliteConnection db=Open();using SqliteCommand m=db.CreateCommand();m.CommandText="DELETE FROM stopped_replays WHERE path=$p";m.Parameters.AddWithValue("$p",path);m.ExecuteNonQuery();}
    /// <summary>
    /// This checks the fingerprint only and ignores the parser version; IsCurrent adds that check.
    /// </summary>
    public bool Contains(string hash) { using var db=Open(); using var c=db.CreateCommand(); c.CommandText="SELECT COUNT(*) FROM matches WHERE fingerprint=$h"; c.Parameters.AddWithValue("$h",hash); return (long)c.ExecuteScalar()!>0; }
    /// <summary>
    /// A payload with no ParserVersion counts as 0. For example, a stored version of 3 checked
    /// against 4 returns false, so the replay needs reparsing.
    /// </summary>
    public bool IsCurrent(string hash,int version){using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT COUNT(*) FROM matches WHERE fingerprint=$h AND COALESCE(json_extract(payload,'$.ParserVersion'),0)>=$v";c.Parameters.AddWithValue("$h",hash);c.Parameters.AddWithValue("$v",version);return (long)c.ExecuteScalar()!>0;}
    /// <summary>
    /// Returns true only when the row was inserted or actually replaced.
    /// </summary>
    public bool Save(Match m, bool fromArchive = false) {
        using var db=Open();using var transaction=db.BeginTransaction();
        // For archive imports, an existing row is found by fingerprint or id. "fingerprint=$hash
        // DESC" puts a fingerprint match first. The match then adopts that row's id and stored
        // file name, so the upsert below targets the existing row.
        if(fromArchive){using var id=db.CreateCommand(); id.Transaction=transaction; id.CommandText="SELECT id,json_extract(COALESCE(summary,payload),'$.FileName') FROM matches WHERE fingerprint=$hash OR id=$id ORDER BY fingerprint=$hash DESC LIMIT 1"; id.Parameters.AddWithValue("$id",m.Id); id.Parameters.AddWithValue("$hash",m.Fingerprint); using var r=id.ExecuteReader(); if(r.Read()){m.Id=r.GetString(0);if(!r.IsDBNull(1))m.FileName=r.GetString(1);}}
        // An existing id is overwritten only when the stored ParserVersion is lower. For example,
        // stored 2 and new 2 changes nothing, ExecuteNonQuery returns 0, and the player index is
        // left as it was. The lookup, upsert and reindex commit together in one transaction.
        using var c=db.CreateCommand();c.Transaction=transaction;c.CommandText="INSERT INTO matches(id,fingerprint,played,payload,summary) VALUES($id,$hash,$played,$payload,$summary) ON CONFLICT(id) DO UPDATE SET fingerprint=$hash,played=$played,payload=$payload,summary=$summary WHERE COALESCE(json_extract(matches.payload,'$.ParserVersion'),0)<$version";c.Parameters.AddWithValue("$id",m.Id);c.Parameters.AddWithValue("$hash",m.Fingerprint);c.Parameters.AddWithValue("$played",m.PlayedAt.ToString("O"));c.Parameters.AddWithValue("$payload",JsonSerializer.Serialize(m));c.Parameters.AddWithValue("$summary",JsonSerializer.Serialize(m.Summary()));c.Parameters.AddWithValue("$version",m.ParserVersion);bool changed=c.ExecuteNonQuery()>0;if(changed)IndexReplayPlayers(db,transaction,m);transaction.Commit();return changed;
    }
    /// <summary>
    /// The name is trimmed before the 1–160 length check. Names live in their own table, so they
    /// survive later Save overwrites of the match.
    /// </summary>
    public void Rename(string id,string name){name=name.Trim();if(name.Length is<1 or>160)throw new ArgumentException("Replay names must contain 1–160 characters.");using var db=Open();using var c=db.CreateCommand();c.CommandText="INSERT INTO replay_names VALUES($id,$name) ON CONFLICT(id) DO UPDATE SET name=$name";c.Parameters.AddWithValue("$id",id);c.Parameters.AddWithValue("$name",name);c.ExecuteNonQuery();}
    public List<Match> Load() => LoadSummaries();
    public List<Match> LoadRecent(int limit) => LoadSummaries(limit);
    /// <summary>
    /// Rows without a summary fall back to the full payload. Played values are "O" strings, so
    /// sorting them as text gives time order when they share the same format.
    /// </summary>
    private List<Match> LoadSummaries(int? limit = null) {
        using var db=Open();using var c=db.CreateCommand();
        // The limited form picks the newest ids in a subquery first, then joins only those rows.
        c.CommandText=limit is null?"SELECT COALESCE(m.summary,m.payload),n.name FROM matches m LEFT JOIN replay_names n ON n.id=m.id ORDER BY m.played DESC":"SELECT COALESCE(m.summary,m.payload),n.name FROM (SELECT id FROM matches ORDER BY played DESC LIMIT $limit) recent JOIN matches m ON m.id=recent.id LEFT JOIN replay_names n ON n.id=m.id ORDER BY m.played DESC";
        if(limit is not null) c.Parameters.AddWithValue("$limit",limit.Value);
        // CustomName comes from replay_names and replaces whatever the JSON held.
        using var r=c.ExecuteReader();var list=new List<Match>();while(r.Read()){var m=JsonSerializer.Deserialize<Match>(r.GetString(0))!;m.CustomName=r.IsDBNull(1)?null:r.GetString(1);list.Add(m);}return list;
    }
    /// <summary>
    /// Unlike the list loads, this returns the full payload, or null when the id is unknown.
    /// </summary>
    public Match? LoadMatch(string id) { using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT payload,n.name FROM matches m LEFT JOIN replay_names n ON n.id=m.id WHERE m.id=$id";c.Parameters.AddWithValue("$id",id);using var r=c.ExecuteReader();if(!r.Read())return null;var m=JsonSerializer.Deserialize<Match>(r.GetString(0))!;m.CustomName=r.IsDBNull(1)?null:r.GetString(1);return m; }
    /// <summary>
    /// One row per path; each call overwrites the state, the message and the UTC timestamp.
    /// </summary>
    public void Status(string path,string state,string message){using var db=Open();using var c=db.CreateCommand();c.CommandText="INSERT INTO imports VALUES($p,$s,$m,$u) ON CONFLICT(path) DO UPDATE SET state=$s,message=$m,updated=$u";c.Parameters.AddWithValue("$p",path);c.Parameters.AddWithValue("$s",state);c.Parameters.AddWithValue("$m",message);c.Parameters.AddWithValue("$u",DateTime.UtcNow.ToString("O"));c.ExecuteNonQuery();}
    /// <summary>
    /// Only the 100 newest entries are returned. RoundtripKind keeps the stored UTC Kind before
    /// LocalDisplay formats the time.
    /// </summary>
    public List<object> Imports(){using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT path,state,message,updated FROM imports ORDER BY updated DESC LIMIT 100";using var r=c.ExecuteReader();var list=new List<object>();while(r.Read())list.Add(new{Path=r.GetString(0),State=r.GetString(1),Message=r.GetString(2),Updated=LocalDisplay.DateTime(DateTime.Parse(r.GetString(3),null,System.Globalization.DateTimeStyles.RoundtripKind))});return list;}

    /// <summary>
    /// The migrations table records finished one-time steps by name, so each step runs once per
    /// database.
    /// </summary>
    private static void InitializePlayerLists(SqliteConnection db) {
        using var c=db.CreateCommand(); c.CommandText="CREATE TABLE IF NOT EXISTS player_lists(id INTEGER PRIMARY KEY,name TEXT NOT NULL COLLATE NOCASE UNIQUE,notify INTEGER NOT NULL DEFAULT 0);\nCREATE TABLE IF NOT EXISTS player_list_members(list_id INTEGER NOT NULL,account_id TEXT NOT NULL,name TEXT NOT NULL,PRIMARY KEY(list_id,account_id));\nCREATE TABLE IF NOT EXISTS player_list_alerts(list_id INTEGER NOT NULL,fingerprint TEXT NOT NULL,PRIMARY KEY(list_id,fingerprint));\nCREATE TABLE IF NOT EXISTS replay_players(account_id TEXT NOT NULL,match_id TEXT NOT NULL,name TEXT NOT NULL,PRIMARY KEY(account_id,match_id));\nCREATE INDEX IF NOT EXISTS replay_players_match ON replay_players(match_id);\nCREATE TABLE IF NOT EXISTS migrations(name TEXT PRIMARY KEY);";c.ExecuteNonQuery();
        c.CommandText="SELECT COUNT(*) FROM migrations WHERE name='default-player-lists-v1'";
        // Default lists are seeded once. Because the marker row stays, a default list the user
        // deletes later is not recreated.
        if((long)c.ExecuteScalar()! == 0){
        using(var defaultLists=db.BeginTransaction()){ c.Transaction=defaultLists;
        // INSERT OR IGNORE against the NOCASE unique name keeps any existing list whose name
        // differs only in case.
        foreach(var name in new[]{"Stream Snipers","Friendly Stream Snipers","Community Members","Streamers"}){c.CommandText="INSERT OR IGNORE INTO player_lists(name,notify) VALUES($name,0)";c.Parameters.Clear();c.Parameters.AddWithValue("$name",name);c.ExecuteNonQuery();}
        // The command is detached from the committed transaction before it is reused outside it.
        c.Parameters.Clear();c.CommandText="INSERT OR IGNORE INTO migrations VALUES('default-player-lists-v1')";c.ExecuteNonQuery();defaultLists.Commit();}c.Transaction=null;}
        c.CommandText="SELECT COUNT(*) FROM migrations WHERE name='replay-players-v1'";
        if((long)c.ExecuteScalar()!>0)return;
        using var tx=db.BeginTransaction(); c.Transaction=tx;
        // This backfills replay_players from stored JSON. It accepts account ids that are 32
        // characters after trimming and contain only hex digits once lowercased, skips bots and
        // NPCs, and uses 'Unknown' for a missing name. The marker is inserted in the same
        // transaction, so a failed backfill runs again next time.
        c.CommandText="INSERT OR IGNORE INTO replay_players(account_id,match_id,name)\nSELECT lower(trim(json_extract(p.value,'$.AccountId'))),m.id,COALESCE(json_extract(p.value,'$.Name'),'Unknown')\nFROM matches m,json_each(COALESCE(m.summary,m.payload),'$.Players') p\nWHERE length(trim(json_extract(p.value,'$.AccountId')))=32 AND lower(trim(json_extract(p.value,'$.AccountId'))) NOT GLOB '*[^0-9a-f]*'\nAND COALESCE(json_extract(p.value,'$.Bot'),0)=0 AND COALESCE(json_extract(p.value,'$.Npc'),0)=0;\nINSERT INTO migrations VALUES('replay-players-v1');";c.ExecuteNonQuery();
        tx.Commit();
    }
    /// <summary>
    /// This runs inside Save's transaction, so index rows commit or roll back with the match row.
    /// </summary>
    private static void IndexReplayPlayers(SqliteConnection db,SqliteTransaction transaction,Match match){
        // Old rows for the match are removed first, so players dropped by a reparse disappear from
        // the index.
        using var d=db.CreateCommand();d.Transaction=transaction;d.CommandText="DELETE FROM replay_players WHERE match_id=$m";d.Parameters.AddWithValue("$m",match.Id);d.ExecuteNonQuery();
        // Players whose id Normalize returns null are skipped. If the same account appears twice,
        // OR REPLACE keeps the last name.
        foreach(var p in match.Players.Where(p=>!p.Bot && !p.Npc)){var account=PlayerIdentity.Normalize(p.AccountId);if(account is null) continue;d.CommandText="INSERT OR REPLACE INTO replay_players VALUES($a,$m,$n)";d.Parameters.Clear();d.Parameters.AddWithValue("$a",account);d.Parameters.AddWithValue("$m",match.Id);d.Parameters.AddWithValue("$n",p.Name);d.ExecuteNonQuery();}
    }
    /// <summary>
    /// The LEFT JOIN with COUNT gives 0 for lists with no members.
    /// </summary>
    public IReadOnlyList<PlayerList> PlayerLists(){using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT l.id,l.name,l.notify,COUNT(m.account_id) FROM player_lists l LEFT JOIN player_list_members m ON m.list_id=l.id GROUP BY l.id ORDER BY l.name COLLATE NOCASE";using var r=c.ExecuteReader();var result=new List<PlayerList>();while(r.Read())result.Add(new PlayerList(r.GetInt64(0),r.GetString(1),r.GetBoolean(2),r.GetInt32(3)));return result;}
    /// <summary>
    /// SQLite error code 19 is a constraint violation, here the case-insensitive unique name, so
    /// "streamers" clashes with "Streamers". The batch returns the new row id.
    /// </summary>
    public long CreatePlayerList(string name,bool notify){name=name.Trim();if(name.Length is<1 or>80)throw new ArgumentException("Enter a list name with 1–80 characters.");using var db=Open();using var c=db.CreateCommand();c.CommandText="INSERT INTO player_lists(name,notify) VALUES($n,$v);SELECT last_insert_rowid();";c.Parameters.AddWithValue("$n",name);c.Parameters.AddWithValue("$v",notify);try{return(long)c.ExecuteScalar()!;}catch(SqliteException e)when(e.SqliteErrorCode==19){throw new ArgumentException("A player list with that name already exists.");}}
    /// <summary>
    /// Members and alerts are deleted before the list, all in one transaction.
    /// </summary>
    public void DeletePlayerList(long id){using var db=Open();using var t=db.BeginTransaction();using var c=db.CreateCommand();c.Transaction=t;c.CommandText="DELETE FROM player_list_members WHERE list_id=$i;DELETE FROM player_list_alerts WHERE list_id=$i;DELETE FROM player_lists WHERE id=$i";c.Parameters.AddWithValue("$i",id);c.ExecuteNonQuery();t.Commit();}
    public void SetPlayerListNotifications(long id,bool enabled){using var db=Open();using var c=db.CreateCommand();c.CommandText="UPDATE player_lists SET notify=$v WHERE id=$i";c.Parameters.AddWithValue("$v",enabled);c.Parameters.AddWithValue("$i",id);c.ExecuteNonQuery();}
    /// <summary>
    /// The row is copied from player_lists, so an unknown list id inserts nothing. An existing
    /// member is also ignored, and in both cases the result is false. The name is kept as a
    /// fallback display name.
    /// </summary>
    public bool AddListMember(long list,string accountId,string name){var account=PlayerIdentity.Normalize(accountId)??throw new ArgumentException("This player has no valid Epic account ID recorded.");using var db=Open();using var c=db.CreateCommand();c.CommandText="INSERT OR IGNORE INTO player_list_members SELECT id,$a,$n FROM player_lists WHERE id=$i";c.Parameters.AddWithValue("$a",account);c.Parameters.AddWithValue("$n",name);c.Parameters.AddWithValue("$i",list);return c.ExecuteNonQuery()>0;}
    /// <summary>
    /// An id that does not normalize becomes an empty string.
    /// </summary>
    public void RemoveListMember(long list,string account){using var db=Open();using var c=db.CreateCommand();c.CommandText="DELETE FROM player_list_members WHERE list_id=$i AND account_id=$a";c.Parameters.AddWithValue("$i",list);c.Parameters.AddWithValue("$a",PlayerIdentity.Normalize(account)??"");c.ExecuteNonQuery();}
    /// <summary>
    /// The display name is the one seen in the most recently played replay, falling back to the
    /// stored name. Members never seen show zero matches and "—". The results are sorted by that
    /// display name, ignoring case.
    /// </summary>
    public IReadOnlyList<ListMember> ListMembers(long list){using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT x.account_id,COALESCE((SELECT p.name FROM replay_players p JOIN matches m ON m.id=p.match_id WHERE p.account_id=x.account_id ORDER BY m.played DESC LIMIT 1),x.name),COUNT(m.id),MAX(m.played)\nFROM player_list_members x LEFT JOIN replay_players p ON p.account_id=x.account_id LEFT JOIN matches m ON m.id=p.match_id WHERE x.list_id=$i GROUP BY x.account_id ORDER BY 2 COLLATE NOCASE";c.Parameters.AddWithValue("$i",list);using var r=c.ExecuteReader();var result=new List<ListMember>();while(r.Read())result.Add(new ListMember(r.GetString(0),r.GetString(1),r.GetInt32(2),r.IsDBNull(3)?"—":LocalDisplay.DateTime(DateTime.Parse(r.GetString(3),null,System.Globalization.DateTimeStyles.RoundtripKind))));return result;}
    /// <summary>
    /// The id is normalized the same way as when indexing; newest matches come first, with custom
    /// names applied.
    /// </summary>
    public IReadOnlyList<Match> ReplaysWithPlayer(string account){using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT COALESCE(m.summary,m.payload),n.name FROM replay_players p JOIN matches m ON m.id=p.match_id LEFT JOIN replay_names n ON n.id=m.id WHERE p.account_id=$a ORDER BY m.played DESC";c.Parameters.AddWithValue("$a",PlayerIdentity.Normalize(account)??"");using var r=c.ExecuteReader();var result=new List<Match>();while(r.Read()){var m=JsonSerializer.Deserialize<Match>(r.GetString(0))!;m.CustomName=r.IsDBNull(1)?null:r.GetString(1);result.Add(m);}return result;}
    /// <summary>
    /// Builds a map from each human player's normalized id to the name at its first occurrence,
    /// then matches it against members of lists with notifications on. Each list is claimed by
    /// inserting a (list, fingerprint) alert, and only newly inserted claims are returned. For
    /// example, if list 5 contains player A and the match includes A, the first call returns list 5
    /// with [A] and a repeat call returns nothing. A blank fingerprint returns nothing.
    /// </summary>
    public IReadOnlyList<ListEncounter> ClaimListEncounters(Match match){ if(string.IsNullOrWhiteSpace(match.Fingerprint))return Array.Empty<ListEncounter>(); var current=match.Players.Where(p=>!p.Bot&&!p.Npc).Select(p=>(Id:PlayerIdentity.Normalize(p.AccountId),p.Name)).Where(p=>p.Id!=null).DistinctBy(p=>p.Id!).ToDictionary(p=>p.Id!,p=>p.Name); using var db=Open();using var t=db.BeginTransaction();using var c=db.CreateCommand();c.Transaction=t;c.CommandText="SELECT l.id,l.name,m.account_id FROM player_lists l JOIN player_list_members m ON m.list_id=l.id WHERE l.notify=1"; var groups=new Dictionary<long,(string Name,List<string> Players)>();using(var r=c.ExecuteReader()){while(r.Read()){if(!current.TryGetValue(r.GetString(2),out var name))continue;var id=r.GetInt64(0);if(!groups.ContainsKey(id))groups[id]=(r.GetString(1),new List<string>());groups[id].Players.Add(name);}}var result=new List<ListEncounter>();foreach(var g in groups){c.CommandText="INSERT OR IGNORE INTO player_list_alerts VALUES($i,$f)";c.Parameters.Clear();c.Parameters.AddWithValue("$i",g.Key);c.Parameters.AddWithValue("$f",match.Fingerprint);if(c.ExecuteNonQuery()>0)result.Add(new ListEncounter(g.Key,g.Value.Name,g.Value.Players));}t.Commit();return result;}
}
