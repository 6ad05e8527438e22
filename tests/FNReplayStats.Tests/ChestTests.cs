/*
 * Tests chest statistics at two levels. Season totals add up stored per-match chest counts,
 * filtered by account, battle royale mode and season branch. ChestLedger follows chest actors
 * through spawning, observation, loot, fatal hits and destruction, then credits each open or
 * destruction to a player through a pawn-to-player resolver.
 */
namespace FNReplayStats.Tests;

public class ChestTests
{
    /// <summary>
    /// Builds a one-player match with the given mode, release branch and per-type chest counts;
    /// null counts model a match stored before types were tracked.
    /// </summary>
    static Match Counted(string id, string mode, string branch, bool owner, List<ChestCount>? counts)
    {
        var match = TestData.Match(id, DateTime.UtcNow, TestData.Player(1, TestData.Owner, "Owner", owner: owner));
        (match.Mode, match.Branch, match.ChestCounts) = (mode, branch, counts);
        return match;
    }

    [Fact]
    public void SeasonTotalsCountOnlyTheAccountsOwnBattleRoyaleMatchesOfTheSeason()
    {
        List<Match> library =
        [
            Counted("a", "Playlist_DefaultSolo", "++Fortnite+Release-43.10-CL-1", true, [new("Normal chest", 3, 1)]),
            Counted("b", "Playlist_NoBuildBR_Duo", "++Fortnite+Release-43.20-CL-2", true, [new("Normal chest", 1, 0), new("Rare chest", 2, 0)]),
            Counted("c", "Playlist_DefaultSolo", "++Fortnite+Release-43.10-CL-1", true, null),
            Counted("d", "Playlist_Creative", "++Fortnite+Release-43.10-CL-1", true, [new("Normal chest", 9, 0)]),
            Counted("e", "Playlist_DefaultSolo", "++Fortnite+Release-42.00-CL-1", true, [new("Normal chest", 9, 0)]),
            Counted("f", "Playlist_DefaultSolo", "++Fortnite+Release-43.10-CL-1", false, [new("Normal chest", 9, 0)]),
        ];
        library[2].ChestsOpened = 4;
        library.Add(Counted("g", "Playlist_DefaultSolo", "++Fortnite+Release-43.10-CL-1", true, null));

        // Expected trace: 11 is Normal 5 (a: 3+1, b: 1), plus Rare 2, plus the legacy opened count
        // 4 from c. The 1 is a's only non-zero second count. Match d is not battle royale, e is
        // from season 42, and f is not the owner's.
        Assert.Equal((11L, 1, 4), ChestTracking.SeasonTotal(library, TestData.Owner, "43"));
        Assert.Equal(["Legacy opened count · rescan for types: 4", "Normal chest: 5", "Rare chest: 2"],
            ChestTracking.SeasonCounts(library, "", "43").Select(c => $"{c.Type}: {c.Total}"));
        Assert.Null(ChestTracking.Season("not a branch"));
    }

    [Fact]
    public void ChestTypesComeFromTheLastPathSegment()
    {
        // Only the last path segment decides the type: an always-spawn rare chest is Rare, a
        // tiered chest is Normal, and a non-chest actor gives null.
        Assert.Equal("Rare chest", ChestTracking.Type("/Game/Chests/AlwaysSpawn_RareChest.AlwaysSpawn_RareChest_C"));
        Assert.Equal("Normal chest", ChestTracking.Type("/Game/Chests/Tiered_Chest_Athena.Tiered_Chest_Athena_C"));
        Assert.Null(ChestTracking.Type("/Game/Props/Barrel.Barrel_C"));
    }

    /// <summary>
    /// The chest's actor name carries a unique-id suffix after the chest class.
    /// </summary>
    const string Chest = "Tiered_Chest_Athena_C_UAID_0001";
    static readonly Position Spot = new(100, 200, 0);

    [Fact]
    public void AnOpenedChestIsCreditedToTheSearchingPlayer()
    {
        var ledger = new ChestLedger();
        ledger.Spawn(1, 0, Chest, Spot);
        // The first search, by pawn 7 at time 5, carries loot tier 2, and the event reports the
        // chest as Rare even though it was observed as Normal. Only one event is expected overall;
        // pawn 8 resolves to no player.
        ledger.Observe(1, "Normal chest", 5, searched: true, pawn: 7, destroyed: null, family: "Tiered_Chest_Athena_C", lootTier: 2);
        ledger.Observe(1, "Normal chest", 6, searched: true, pawn: 8, destroyed: null);

        var opened = Assert.Single(ledger.Events(pawn => pawn == 7 ? 1 : null));
        Assert.Equal((5.0, 1, "Rare chest", "Opened"), (opened.Time, opened.PlayerId, opened.Type, opened.Action));
    }

    [Theory]
    [InlineData(1, 1)]
    [InlineData(2, 0)]
    public void ADestroyedChestIsCreditedOnlyThroughAUniqueFatalHit(int hits, int credited)
    {
        var ledger = new ChestLedger();
        ledger.Spawn(1, 0, Chest, Spot);
        ledger.Observe(1, "Normal chest", 0.5, searched: false, pawn: null, destroyed: false);
        ledger.ContainerLoot(1, 10, Spot);
        // Each extra hitter adds a fatal hit near the loot spot just after the loot appeared at
        // 10. The hit without a position, by pawn 20, is never credited.
        for (uint pawn = 7; pawn < 7 + hits; pawn++) ledger.RecordFatalHit(pawn, 1, 10.05, new(150, 200, 0));
        ledger.RecordFatalHit(20, 1, 10.05, null);
        ledger.ActorDestroyed(1, 12);
        ledger.ResolveDestructions();

        var events = ledger.Events(pawn => (int)pawn);
        Assert.Equal(credited, events.Count);
        // A unique hit credits pawn 7 with a destruction stamped at the loot time 10, not at the
        // hit (10.05) or the destruction (12). Two hitters make the hit ambiguous, so no event is
        // recorded.
        Assert.All(events, e => Assert.Equal((10.0, 7, "Destroyed"), (e.Time, e.PlayerId, e.Action)));
    }

    [Fact]
    public void ARespawnedChestIsCountedAgain()
    {
        var ledger = new ChestLedger();
        ledger.Spawn(1, 0, Chest, Spot);
        ledger.Observe(1, "Normal chest", 5, searched: true, pawn: 7, destroyed: null);
        ledger.Spawn(2, 100, Chest, Spot);
        ledger.Observe(2, "Normal chest", 100, searched: false, pawn: null, destroyed: false);
        ledger.Observe(2, "Normal chest", 110, searched: true, pawn: 8, destroyed: null);

        // A new actor spawned at 100 with the same name and spot is a new chest, so both searches
        // are counted.
        Assert.Equal([(5.0, 7), (110.0, 8)], ledger.Events(pawn => (int)pawn).Select(e => (e.Time, e.PlayerId!.Value)));
    }
}
