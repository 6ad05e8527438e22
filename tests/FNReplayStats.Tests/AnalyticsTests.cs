/*
 * Tests for match analytics: ranking one account's eliminations across a library, choosing which
 * eliminations to draw, ordering the roster, projecting vitals over time, and detecting the
 * account from owner flags. Every match comes from Game, so each has the same four players: the
 * owner account, a rival, a bot with placement 0, and another human.
 */
namespace FNReplayStats.Tests;

public class AnalyticsTests
{
    /// <summary>
    /// Every elimination happens at time 10 at the origin; the knocked and revived flags produce
    /// eliminations that are not final.
    /// </summary>
    static Elimination Kill(int victim, string victimName, int killer, string killerName, string cause, bool knocked = false, bool revived = false) =>
        new(victim, victimName, killer, killerName, cause, 10, new(0, 0, 0), knocked, revived);

    /// <summary>
    /// The owner flag decides whether player 1 is marked as the replay's owner, which controls
    /// whether that match counts for the account.
    /// </summary>
    static Match Game(string id, bool owner, params Elimination[] eliminations)
    {
        var match = TestData.Match(id, DateTime.UtcNow, TestData.Player(1, TestData.Owner, "Owner", owner: owner, placement: 2),
            TestData.Player(2, TestData.Rival, "Rival", placement: 1), TestData.Player(3, "BOT3", "Bot", bot: true, placement: 0),
            TestData.Player(4, new string('c', 32), "Other", placement: 3));
        match.Eliminations = [.. eliminations];
        return match;
    }

    [Fact]
    public void RankingsCountTheAccountsFinalEliminationsFromItsOwnReplays()
    {
        List<Match> library =
        [
            Game("a", true, Kill(2, "Rival", 1, "Owner", "Pump"), Kill(3, "Bot", 1, "Owner", "Pump", knocked: true), Kill(3, "Bot", 1, "Owner", "Rifle")),
            Game("b", true, Kill(2, "Rival", 1, "Owner", "Rifle"), Kill(1, "Owner", 2, "Rival", "Pump"), Kill(1, "Owner", 4, "Other", "Pump", revived: true)),
            Game("c", false, Kill(2, "Rival", 1, "Owner", "Pump")),
        ];
        // Expected trace: match c is left out because it is not the owner's, and the knocked bot
        // in a is dropped. Rifle is 2 (the bot in a and the rival in b) and Pump is 1 (the rival
        // in a). The rival is eliminated twice and the bot once. The owner is eliminated once, by
        // the rival, because the revived elimination in b is not final.
        var rankings = Analytics.Rankings(library, TestData.Owner, e => e.Cause);

        Assert.Equal([new("Rifle", 2), new("Pump", 1)], rankings["Eliminations by weapon"]);
        Assert.Equal([new($"Rival [{TestData.Rival}]", 2), new("Bot", 1)], rankings["Most eliminated"]);
        Assert.Equal([new Ranking($"Rival [{TestData.Rival}]", 1)], rankings["Eliminated by"]);
        // An account that owns none of the matches gets only empty rankings.
        Assert.All(Analytics.Rankings(library, new string('d', 32), e => e.Cause).Values, Assert.Empty);
    }

    [Fact]
    public void OnlyFinalEliminationsByOtherHumansAreDrawn()
    {
        var match = Game("a", true);
        // Only a final elimination between two players who are neither the owner nor a bot passes.
        // Knocked or revived eliminations, the owner as victim or killer, and a bot as killer are
        // all rejected.
        Assert.True(Analytics.OtherHumanElimination(match, Kill(4, "Other", 2, "Rival", "Pump")));
        Assert.False(Analytics.OtherHumanElimination(match, Kill(4, "Other", 2, "Rival", "Pump", knocked: true)));
        Assert.False(Analytics.OtherHumanElimination(match, Kill(4, "Other", 2, "Rival", "Pump", revived: true)));
        Assert.False(Analytics.OtherHumanElimination(match, Kill(2, "Rival", 1, "Owner", "Pump")));
        Assert.False(Analytics.OtherHumanElimination(match, Kill(2, "Rival", 3, "Bot", "Pump")));
    }

    [Fact]
    public void TheRosterIsOrderedByPlacementWithUnplacedLast()
    {
        var players = Game("a", true).Players;
        // Rival (placement 1), Owner (2) and Other (3) come first in that order, and the bot's
        // placement 0 counts as unplaced, so it goes last and RosterPlacement reports null.
        Assert.Equal(["Rival", "Owner", "Other", "Bot"], Analytics.RosterOrder(players).Select(p => p.Name));
        Assert.Null(Analytics.RosterPlacement(players[2]));
    }

    [Fact]
    public void VitalsCarryEachReadingForwardUntilAReset()
    {
        var match = Game("a", true);
        match.Vitals = [new(1, 1, Health: 100, MaxHealth: 100, Shield: 50), new(2, 1, Health: 70), new(2.5, 2, Health: 5),
            new(3, 1, Reset: true), new(4, 1, Shield: 10)];

        // At 2.9, player 1's reading at 2 sets health to 70, while max health 100 and shield 50
        // carry over from 1. The reading at 2.5 is ignored because it belongs to player 2.
        Assert.Equal(new VitalFrame(2, 1, 70, 100, 50), VitalProjection.At(match, 1, 2.9));
        // The reset at 3 clears earlier values, so at 9 only the shield of 10 from the reading at
        // 4 remains.
        Assert.Equal(new VitalFrame(4, 1, Shield: 10), VitalProjection.At(match, 1, 9));
        // Before any reading, an empty frame stamped at time 0 is expected.
        Assert.Equal(new VitalFrame(0, 1), VitalProjection.At(match, 1, 0.5));
    }

    [Fact]
    public void TheAccountIsDetectedOnlyWhenTheReplaysNameOneOwner()
    {
        var mine = Game("a", true);
        // Matches a and b both name the same owner and c names none, so the owner's id is
        // inferred.
        Assert.Equal(TestData.Owner, AccountDetection.Infer([mine, Game("b", true), Game("c", false)]));
        var other = Game("d", false);
        // Also flagging the rival as owner in another match gives two candidate accounts, so
        // nothing is inferred; an empty library gives null too.
        other.Players[1] = other.Players[1] with { Owner = true };
        Assert.Null(AccountDetection.Infer([mine, other]));
        Assert.Null(AccountDetection.Infer([]));
    }
}
