/*
 * Tests replay decoding and the background replay monitor, using one fixture replay stored beside
 * the test binaries. Parser tests read the fixture as JSON, edit one node, write the result to a
 * new temp folder and decode it, so each test checks a single decoding rule. Monitor tests fill
 * folders with the fixture and with broken files, then start a ReplayMonitor over a new Database.
 * Because imports run asynchronously, these tests poll with Until until the stored rows settle,
 * and only then assert.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace FNReplayStats.Tests;

public class ReplayTests
{
    /// <summary>
    /// The path is resolved against the test output folder, so the fixture must be copied to
    /// Replays/full.replay next to the built assembly.
    /// </summary>
    static readonly string Full = Path.Combine(AppContext.BaseDirectory, "Replays", "full.replay");

    /// <summary>The full replay, changed by the test, decoded as the monitor decodes it.</summary>
    static Match Parse(Action<JsonNode> change)
    {
        // The fixture is read again on every call, so one test's edits never reach another test.
        var replay = JsonNode.Parse(File.ReadAllText(Full))!;
        change(replay);
        // Each call writes into a new GUID folder, so tests that run in parallel never overwrite
        // each other's changed copy.
        var path = Path.Combine(TestData.Folder(), "changed.replay");
        File.WriteAllText(path, replay.ToJsonString());
        // The fingerprint argument is a fixed string here; the hash-based fingerprint is checked
        // only through the monitor test.
        return new ReplayParser().Parse(path, "fingerprint");
    }

    /// <summary>
    /// Single throws unless exactly one record matches both the Time and the Group, so a fixture
    /// change that duplicates or drops the target record fails here. Time uses exact double
    /// equality, which holds for whole-number times such as 30.
    /// </summary>
    static JsonObject Record(JsonNode replay, double time, string group) =>
        replay["Records"]!.AsArray().Select(r => r!.AsObject()).Single(r => (double)r["Time"]! == time && (string?)r["Group"] == group);

    static async Task Until(Func<bool> done)
    {
        // The condition is checked before the first 200 ms delay, and the test fails once 60
        // seconds pass without it holding.
        for (var start = DateTime.UtcNow; !done(); await Task.Delay(200))
            Assert.True(DateTime.UtcNow - start < TimeSpan.FromSeconds(60), "timed out");
    }

    [Fact]
    public async Task AStableReplayIsImportedOnceArchivedAndScannedAgainAsCurrent()
    {
        var root = TestData.Folder();
        var settings = new Settings { ReplayFolder = Path.Combine(root, "Demos"), ArchiveFolder = Path.Combine(root, "Archive"), ArchiveEnabled = true };
        Directory.CreateDirectory(settings.ReplayFolder);
        // Four inputs, each of which must end as its own import row: a valid copy with an
        // unsaved-style name, plain text, a replay flagged live, and a header with no player data.
        File.Copy(Full, Path.Combine(settings.ReplayFolder, "UnsavedReplay-1.replay"));
        File.WriteAllText(Path.Combine(settings.ReplayFolder, "malformed.replay"), "not a replay");
        File.WriteAllText(Path.Combine(settings.ReplayFolder, "live.replay"), """{"Info":{"IsLive":true},"PlayerData":[{"Id":1}]}""");
        File.WriteAllText(Path.Combine(settings.ReplayFolder, "empty.replay"), """{"Header":{"Branch":"main"}}""");
        var db = new Database(Path.Combine(root, "replays.db"));
        var imported = new List<Match>();
        ScanProgress? last = null;
        await using (var monitor = new ReplayMonitor(db, settings))
        {
            monitor.Imported += imported.Add;
            monitor.Progress += p => last = p;
            monitor.Start();
            // Waits until all four rows show either an imported or a retry status and exactly one
            // Imported event has fired; only the valid replay raises that event.
            await Until(() => db.Imports().Count == 4 && db.Imports().All(i => i.ToString()!.Contains("Imported") || i.ToString()!.Contains("Waiting / retry")) && imported.Count == 1);
            // The rescan must end idle with exactly one skipped file, which the test name ties to
            // the already imported replay.
            monitor.Scan();
            await Until(() => last is { Busy: false, Skipped: 1 });
        }

        // Convert.ToHexString returns uppercase hex, so the archived file name and the stored
        // fingerprint are both the uppercase SHA-256 of the replay bytes.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Full)));
        Assert.True(File.Exists(Path.Combine(settings.ArchiveFolder, hash + ".replay")));
        // Import rows are matched through their ToString text, so these checks depend on the exact
        // status wording.
        var statuses = string.Join("\n", db.Imports());
        Assert.Contains("Not a readable replay file.", statuses);
        Assert.Contains("Replay is still live", statuses);
        Assert.Contains("No player data decoded", statuses);

        // LoadMatch reads the match back from the database, so the assertions below cover what was
        // stored and not just the parser's object.
        var match = db.LoadMatch("session-1")!;
        var catalog = new Catalog();
        Assert.Equal((hash, "UnsavedReplay-1.replay", 1, "Solo"), (match.Fingerprint, match.FileName, match.Placement, catalog.Name("mode", match.Mode)));
        Assert.Equal(["Owner:1:True:1", "Rival:2:False:2", "Bot:3:False:3"], match.Players.Select(p => $"{p.Name}:{p.Id}:{p.Owner}:{p.Placement}"));
        var owner = match.Focus(TestData.Owner)!;
        Assert.Equal((1, 20.0, 4), (owner.Id, owner.Landing!.Time, owner.Route.Count));
        // The second elimination has no distance, so the formatted text ends right after the
        // comma.
        Assert.Equal(["Rival by Owner: Assault Rifle, 25 m", "Bot by Rival: Shotgun, "],
            match.Eliminations.Select(e => $"{e.Victim} by {e.Killer}: {catalog.WeaponName(e)}, {(e.DistanceMeters is { } m ? m + " m" : "")}"));
        Assert.Equal(new Storm(new(0, 0, 0), 50000, 100, 150), Assert.Single(match.Storms));
        Assert.Equal(new BusFlight(new(-100000, 0, 10000), new(100000, 0, 10000), 5, 45), Assert.Single(match.BusFlights));
        Assert.Equal((1, "Normal chest: 1"), (match.ChestsOpened, string.Join(",", match.ChestCounts!.Select(c => $"{c.Type}: {c.Total}"))));
        // Projects player 1's inventory at time 30, drops empty slots, and cuts the first four
        // characters from each item id (as in WID_Shotgun_Pump).
        Assert.Equal("Rifle_Assault,Pistol_Sidearm", string.Join(",", InventoryProjection.At(match, 1, 30).Where(s => s.Item is not null).Select(s => s.Item.ItemId[4..])));
        // Player 1 has two samples: 100 health and 0 shield at time 0, then 80 health and 25
        // shield at time 35.
        Assert.Equal([(0.0, 100.0, 0.0), (35.0, 80.0, 25.0)], match.Vitals.Where(v => v.PlayerId == 1).Select(v => (v.Time, v.Health!.Value, v.Shield!.Value)));
        Assert.Equal([new ExtractedSprite("ESD_ParrotSprite", false)], match.ExtractedSprites);
        Assert.Equal(["Lil’ Uzi Crew"], TreasureRewards.ReplayBadges(match).Select(r => r.Name));
    }

    [Fact]
    public async Task AnArchiveScanImportsArchivedReplays()
    {
        var root = TestData.Folder();
        // The replay folder is never created, so only the archive scan can find the copied replay.
        var settings = new Settings { ReplayFolder = Path.Combine(root, "missing"), ArchiveFolder = Path.Combine(root, "Archive") };
        Directory.CreateDirectory(settings.ArchiveFolder);
        File.Copy(Full, Path.Combine(settings.ArchiveFolder, "archived.replay"));
        var db = new Database(Path.Combine(root, "replays.db"));
        await using (var monitor = new ReplayMonitor(db, settings))
        {
            monitor.Start();
            monitor.ScanArchive();
            await Until(() => db.Imports().Count == 1);
        }
        Assert.Contains("Archive imported", db.Imports()[0].ToString());
        // Exactly one match is stored, and it carries the fixture's session id.
        Assert.Equal("session-1", Assert.Single(db.Load()).Id);
    }

    [Fact]
    public void ChestSearchesNeedBothSearchFields()
    {
        // With bAlreadySearched removed from the chest record at time 30, both chest totals come
        // out null rather than zero.
        var match = Parse(replay => Record(replay, 30, "/Game/Building/Tiered_Chest_Athena.Tiered_Chest_Athena_C")["Fields"]!.AsObject().Remove("bAlreadySearched"));
        Assert.Null(match.ChestsOpened);
        Assert.Null(match.ChestCounts);
    }

    [Theory]
    [InlineData("Destroyed", 1)]
    [InlineData("Relevancy", 0)]
    public void OnlyADestroyedWeaponActorIsRemoved(string reason, int removals)
    {
        // The fixture has exactly one record with a Close key; only the Destroyed reason records a
        // removal of player 2's pump shotgun.
        var match = Parse(replay => replay["Records"]!.AsArray().Single(r => r!["Close"] is not null)!["Reason"] = reason);
        Assert.Equal(removals, match.ItemRemovals.Count(r => r is { PlayerId: 2, ItemId: "WID_Shotgun_Pump" }));
    }

    [Fact]
    public void AZeroTeamPositionLeavesTheMatchPlacementUnknown()
    {
        // A team position of 0 leaves the match placement null, while the first player's own
        // placement still comes out as 4, so it is not taken from the team position.
        var match = Parse(replay => replay["TeamStats"]!["Position"] = 0);
        Assert.Null(match.Placement);
        Assert.Equal(4, match.Players[0].Placement);
    }

    [Fact]
    public void WithAnEmptyKillFeedEveryUnresolvedEventEliminationIsKept()
    {
        var match = Parse(replay =>
        {
            replay["KillFeed"] = new JsonArray();
            // No kill feed is left to resolve names, and every elimination points at unknown ids,
            // yet both eliminations must be kept.
            foreach (var e in replay["Eliminations"]!.AsArray()) { e!["Eliminated"] = "unknown-victim"; e["Eliminator"] = "unknown-killer"; }
        });
        Assert.Equal(2, match.Eliminations.Count);
    }

    [Fact]
    public void HealthSetsAreReadOnlyUnderTheKnownBranch()
    {
        // Under any other branch the health sets are ignored, which leaves only the sample at time
        // 0.
        var match = Parse(replay => replay["Header"]!["Branch"] = "++Fortnite+Release-42.00-CL-1");
        Assert.Equal([0.0], match.Vitals.Select(v => v.Time));
    }

    [Fact]
    public void NpcsAreNamedBotsOrPlayersOfAnNpcPawnClass()
    {
        var match = Parse(replay =>
        {
            replay["PlayerData"]![2]!["PlayerNameCustomOverride"] = "Guard";
            // Adds an NPC-class pawn record at time 2 that points at PlayerState 11; the expected
            // output ties it to the second player, while the renamed third player is classified by
            // its override.
            replay["Records"]!.AsArray().Add(JsonNode.Parse("""{"Time":2,"Channel":21,"Group":"/Game/Athena/AI/MANG/BP_MangPlayerPawn.BP_MangPlayerPawn_C","Fields":{"PlayerState":11}}"""));
        });
        Assert.Equal(["Player:", "NPC:NPC pawn class", "NPC:Named AI override (NPC classification)"],
            match.Players.Select(p => $"{p.Kind}:{p.NpcEvidence}"));
    }

    [Fact]
    public void WithoutMapFlightPathsTheAircraftRouteIsUsed()
    {
        var match = Parse(replay =>
        {
            // Removing the map flight paths forces the route to come from the aircraft actor
            // opened on channel 95 just below.
            replay["MapData"]!.AsObject().Remove("BattleBusFlightPaths");
            replay["Records"]!.AsArray().Add(JsonNode.Parse("""{"Time":3,"Open":95,"Actor":95}"""));
            replay["Records"]!.AsArray().Add(JsonNode.Parse("""{"Time":3,"Channel":95,"Group":"/Game/Athena/Aircraft/AthenaAircraft.AthenaAircraft_C","Fields":{"FlightStartLocation":{"X":0,"Y":0,"Z":9000},"FlightStartRotation":{"Yaw":90},"FlightSpeed":1000,"TimeTillFlightEnd":10,"ReplicatedFlightTimestamp":1010}}"""));
        });
        var flight = Assert.Single(match.BusFlights);
        // End Y is 1000 speed × 10 s along yaw 90 (the +Y axis) = 10000, rounded to absorb
        // trigonometric float error; 10 and 20 lie 10 s apart, matching TimeTillFlightEnd.
        Assert.Equal((10.0, 20.0, 10000.0), (flight.StartTime, flight.EndTime, Math.Round(flight.End.Y)));
    }
}
