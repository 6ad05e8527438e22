/*
 * Turns a replay file into a Match. A TelemetryReplayReader decodes the file, and Parse maps its
 * players, kill feed, event eliminations, storm circles and bus flights into the internal model.
 * It also copies the reader's inventory, chest and vitals telemetry onto the match. A ReplayClock
 * built from the reader's clock samples converts world times through FromWorld. ReplayOverview is
 * a per-account summary cached as JSON in a directory that also holds replays.db.
 */
using System.IO;
using System.Diagnostics;
using Unreal.Core.Models;

namespace FNReplayStats;

/// <summary>
/// System.Text.Json serializes the positional properties, and Load reads them back.
/// </summary>
internal sealed record ReplayOverview(string Account, int Matches, int Wins, long Kills, int Deaths, double? AveragePlacement, long Chests, int CountedGames, string ChestLabel, string ChestTooltip)
{
    const string CacheFile = "replay-overview-v1.json";

    public static ReplayOverview? Load(string directory, string account)
    {
        try
        {
            var path = Path.Combine(directory, CacheFile);
            // Both files must exist, so a directory without replays.db never yields a cached
            // overview.
            if (!(File.Exists(path) && File.Exists(Path.Combine(directory, "replays.db"))))
                return null;
            var overview = System.Text.Json.JsonSerializer.Deserialize<ReplayOverview>(File.ReadAllText(path));
            // The stored account is compared with the requested one ignoring case, and a mismatch
            // returns null so the caller recomputes.
            return String.Equals(overview?.Account, account, StringComparison.OrdinalIgnoreCase) ? overview : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            // Read, permission and JSON errors become a cache miss; other exception types still
            // propagate.
            return null;
        }
    }

    public void Save(string directory)
    {
        var path = Path.Combine(directory, CacheFile);
        // A GUID in N format makes each call's temporary name unique, so concurrent saves do not
        // write the same temporary file.
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(temporaryPath, System.Text.Json.JsonSerializer.Serialize(this));
            // The JSON is fully written before it replaces the cache, and overwrite is enabled so
            // an existing cache is replaced.
            File.Move(temporaryPath, path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            try
            {
                // Cleanup is best effort: a failed delete is swallowed, so IO or access errors
                // leave the old cache in place without throwing.
                File.Delete(temporaryPath);
            }
            catch (Exception cleanupException) when (cleanupException is IOException or UnauthorizedAccessException) { }
        }
    }
}

/// <summary>
/// Maps a decoded Fortnite replay into the internal <see cref="Match"/> model, adding the chest,
/// inventory and weapon telemetry collected by <see cref="TelemetryReplayReader"/>.
/// </summary>
public sealed class ReplayParser
{
    /// <summary>
    /// Stamped on every parsed Match as ParserVersion.
    /// </summary>
    public const int Version = 35;

    static Position Pos(FVector v) => new(v.X, v.Y, v.Z);

    /// <summary>
    /// Takes the first tag containing "Weapon." (any case) and strips the exact-case prefix, so
    /// "Weapon.Shotgun" becomes "Shotgun". Without such a tag, code 7 gives "Cause 7", and no code
    /// gives "Unknown".
    /// </summary>
    static string Cause(IEnumerable<string>? tags, int? code) =>
        tags?.FirstOrDefault(t => t.Contains("Weapon.", StringComparison.OrdinalIgnoreCase))?.Replace("Weapon.", "")
        ?? (code is null ? "Unknown" : $"Cause {code}");

    /// <exception cref="InvalidDataException">Thrown when the replay is live, encrypted without a key, or has no player data.</exception>
    public Match Parse(string path, string fingerprint)
    {
        var reader = new TelemetryReplayReader();
        // The reader's other members, such as RecorderPlayerId, ClockSamples, Outfits and NpcIds,
        // are read only after ReadReplay returns.
        var r = reader.ReadReplay(path);

        // Mark the recorder in the player list.
        if (reader.RecorderPlayerId is { } recorderId)
            foreach (var player in r.PlayerData ?? [])
                player.IsReplayOwner = player.Id == recorderId;
        var clock = new ReplayClock(reader.ClockSamples);

        // An encrypted replay is rejected only when its key is empty.
        if (r.Info.IsLive || (r.Info is { IsEncrypted: true, EncryptionKey.IsEmpty: true }))
        {
            throw new InvalidDataException("Replay is still live or has no encryption key.");
        }

        var outfitTable = reader.Outfits;
        var players = (r.PlayerData ?? []).Select(p =>
            {
                var id = p.PlayerId ?? "";
                var name = p.PlayerName ?? (p.PlayerNameCustomOverride ?? p.StreamerModeName ?? "Unknown");
                var bot = p.IsBot;
                var platform = p.Platform ?? "Unknown";
                // Only the recorder takes the team position, and only when it is positive.
                // Position 3 gives 3, while 0 falls back to the player's own Placement.
                var placement = p.IsReplayOwner && (r.TeamStats?.Position ?? 0u) > 0
                    ? (int)r.TeamStats!.Position
                    : p.Placement;
                // The replay's cosmetics take precedence; otherwise the reader's outfit table is
                // looked up by numeric Id, else the value is an empty string.
                var cosmetics = p.Cosmetics?.Character ?? (p.Id is { } outfitId && outfitTable.TryGetValue(outfitId, out var outfit) ? outfit : "");
                // Route points keep only samples with a location and take the double world time,
                // then the float one, then 0. A point is flagged while skydiving or with the
                // parachute open, and points are sorted by converted time.
                var participant = new Participant(
                    p.Id,
                    id,
                    name,
                    bot,
                    platform,
                    p.TeamIndex,
                    placement,
                    p.Kills,
                    cosmetics,
                    p.IsReplayOwner,
                    p.Locations
                    .Where(l => l.ReplicatedMovement?.Location is not null)
                    .Select(l => new RoutePoint(
                        clock.FromWorld(l.ReplicatedWorldTimeSecondsDouble ?? l.ReplicatedWorldTimeSeconds ?? 0f),
                        Pos(l.ReplicatedMovement!.Value.Location!),
                        (l.bIsSkydiving ?? false) || (l.bIsParachuteOpen ?? false)))
                    .OrderBy(point => point.Time)
                    .ToList(),
                    p.DeathLocation is { } deathLocation ? Pos(deathLocation) : null);
                // A participant is an NPC if its Id is in the reader's NPC set or it is a bot with
                // a non-blank custom name; pawn evidence wins when both hold.
                var npcPawn = p.Id is { } npcId && reader.NpcIds.Contains(npcId);
                var namedBot = bot && !string.IsNullOrWhiteSpace(p.PlayerNameCustomOverride);
                participant.Npc = npcPawn || namedBot;
                participant.NpcEvidence = npcPawn ? "NPC pawn class" : namedBot ? "Named AI override (NPC classification)" : null;
                return participant;
            })
            .ToList();

        if (players.Count == 0)
            throw new InvalidDataException("No player data decoded; this replay version may be unsupported.");

        // Id falls back from session id to header GUID to fingerprint. Duration converts
        // milliseconds, so 1,234,000 becomes 1234 seconds.
        var match = new Match
        {
            Id = r.GameData.GameSessionId ?? r.Header.Guid ?? fingerprint,
            Fingerprint = fingerprint,
            FileName = Path.GetFileName(path),
            PlayedAt = r.GameData.UtcTimeStartedMatch ?? r.Info.Timestamp,
            Mode = r.GameData.CurrentPlaylist ?? "Unknown",
            Branch = r.Header.Branch ?? "",
            Duration = r.Info.LengthInMs / 1000.0,
            Placement = r.TeamStats?.Position is { } position and > 0 ? (int)position : null,
            Kills = r.Stats?.Eliminations,
            Damage = r.Stats?.DamageToPlayers,
            DamageTaken = r.Stats?.DamageTaken,
            Accuracy = r.Stats?.Accuracy,
            Players = players,
        };

        match.ParserVersion = Version;
        match.Inventory = reader.InventoryHistory;
        match.ItemTransfers = reader.ItemTransfers;
        match.SpriteInventory = reader.SpriteInventory;
        match.ItemRemovals = reader.ItemRemovals;
        match.Vitals = reader.Vitals;
        // The first owner is used; with none, a null id is passed to the reader's per-player
        // queries.
        var recorder = players.FirstOrDefault(p => p.Owner);
        match.ExtractedSprites = reader.ExtractedSprites(recorder?.Id);
        // The crown victory is only credited to a placement-one replay owner.
        match.CrownVictory = match.Placement == 1 && reader.RecorderWonWithCrown;
        match.ChestsOpened = reader.ChestsOpened(recorder?.Id);
        match.ChestCounts = reader.ChestCounts(recorder?.Id);
        match.ChestEvents = reader.ChestHistory;
        match.TreasurePrizeIds = reader.TreasurePrizes(recorder?.Id);
        // The earliest-listed time is kept separately from the full list; an empty list leaves
        // both unset.
        var unidentifiedTier3 = reader.UnidentifiedTier3Rewards(recorder?.Id);
        if (unidentifiedTier3.Count > 0)
        {
            match.UnidentifiedTier3RewardTime = unidentifiedTier3[0];
            match.UnidentifiedTier3RewardTimes = unidentifiedTier3;
        }
        Trace.WriteLine(reader.InventoryDiagnostics);
        if (r.Stats is not null)
            match.Personal = new PersonalStats(
                r.Stats.Assists, r.Stats.Revives, r.Stats.WeaponDamage, r.Stats.OtherDamage,
                r.Stats.DamageToStructures, r.Stats.MaterialsGathered, r.Stats.MaterialsUsed, r.Stats.TotalTraveled);

        // A null id matches no participant, so the fallback name or "Environment" is used.
        string PlayerName(int? playerId, string? fallback) =>
            players.FirstOrDefault(p => playerId.HasValue && p.Id == playerId)?.Name ?? fallback ?? "Environment";

        // Distinct drops entries equal under Elimination's equality.
        match.Eliminations = r.KillFeed
            .Select(e =>
            {
                var victimName = PlayerName(e.PlayerId, e.PlayerName);
                var killerName = PlayerName(e.FinisherOrDowner, e.FinisherOrDownerName);
                var cause = Cause(e.DeathTags, e.DeathCause);
                var time = clock.FromWorld(e.ReplicatedWorldTimeSecondsDouble ?? e.ReplicatedWorldTimeSeconds ?? 0);
                var position = e.DeathLocation is { } d ? Pos(d) : null;
                var elimination = new Elimination(e.PlayerId, victimName, e.FinisherOrDowner, killerName, cause, time, position, e.IsDowned, e.IsRevived)
                {
                    CauseCode = e.DeathCause
                };
                // A null or negative distance gives null; otherwise the value is divided by 100,
                // so 2500 becomes 25.
                elimination.DistanceMeters = e.Distance is >= 0f and var meters ? meters / 100d : null;
                return elimination;
            })
            .Distinct()
            .ToList();

        // The library's event eliminations carry the weapon code. Add one unless the kill-feed already
        // holds an unrevived record for that victim with the same knocked state.
        foreach (var e in r.Eliminations)
        {
            // Event participants are matched to players by account id, ignoring case.
            var victim = players.FirstOrDefault(p => p.AccountId.Equals(e.Eliminated, StringComparison.OrdinalIgnoreCase));
            var killer = players.FirstOrDefault(p => p.AccountId.Equals(e.Eliminator, StringComparison.OrdinalIgnoreCase));
            if (victim?.Id is not null && match.Eliminations.Any(x => x.VictimId == victim.Id
                && x.Knocked == e.Knocked && !x.Revived))
                continue;
            // Events resolving neither side are dropped when a kill feed exists; raw ids serve as
            // names only when it is empty.
            if (victim is null && killer is null && r.KillFeed.Count > 0) continue;
            // Event times are milliseconds divided by 1000 (90500 gives 90.5) and are not passed
            // through the clock.
            var time = e.Info.StartTime / 1000.0;
            match.Eliminations.Add(new Elimination(victim?.Id,
                victim?.Name ?? e.Eliminated ?? "Unknown", killer?.Id,
                killer?.Name ?? e.Eliminator ?? "Environment", "Cause " + e.GunType, time,
                e.EliminatedInfo.Location is { } l ? Pos(l) : null, e.Knocked, false)
            { CauseCode = (int)e.GunType, EventWeaponCode = true });
        }
        // Every elimination from both sources is copied with the weapon and evidence returned by
        // reader.FatalWeapon.
        match.Eliminations = match.Eliminations
            .Select(e => { var f = reader.FatalWeapon(e); return e with { WeaponId = f.Item, WeaponEvidence = f.Evidence }; })
            .ToList();

        // Only circles with a next center and a positive radius are kept, with shrink times
        // converted by the clock.
        match.Storms = r.MapData.SafeZones
            .Where(s => s.NextCenter is not null && s.NextRadius > 0)
            .Select(s => new Storm(Pos(s.NextCenter!), s.NextRadius, clock.FromWorld(s.StartShrinkTime), clock.FromWorld(s.FinishShrinkTime)))
            .Distinct()
            .ToList();

        foreach (var b in r.MapData.BattleBusFlightPaths ?? [])
        {
            // Incomplete paths, or those with a non-positive speed or duration, are skipped.
            if (b.FlightStartLocation is null || b.FlightStartRotation is null || b.FlightSpeed <= 0 || b.TimeTillFlightEnd <= 0)
                continue;

            // The end point is start plus speed × duration along the yaw heading, with Z kept. Yaw
            // 90, speed 100 and duration 30 give 3000 units along +Y.
            var yaw = b.FlightStartRotation.Yaw * Math.PI / 180.0;
            var distance = b.FlightSpeed * b.TimeTillFlightEnd;
            var start = Pos(b.FlightStartLocation);
            match.BusFlights.Add(new BusFlight(
                start,
                new Position(start.X + Math.Cos(yaw) * distance, start.Y + Math.Sin(yaw) * distance, start.Z),
                b.ReplicatedFlightTimestamp,
                b.ReplicatedFlightTimestamp + b.TimeTillFlightEnd));
        }
        // The reader's own bus flights are used only when no path could be computed.
        if (match.BusFlights.Count == 0)
            match.BusFlights = reader.BusFlights;
        // Conversion happens last, so it applies to whichever flight list was chosen.
        match.BusFlights = match.BusFlights.Select(b => b with { StartTime = clock.FromWorld(b.StartTime), EndTime = clock.FromWorld(b.EndTime) }).ToList();
        return match;
    }
}
