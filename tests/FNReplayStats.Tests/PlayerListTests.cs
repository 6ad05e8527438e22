/*
 * Tests player lists in a fresh database: creating, validating, notifying and deleting lists,
 * adding and counting members against stored replays, and claiming encounters from notifying lists
 * once per match.
 */
namespace FNReplayStats.Tests;

public class PlayerListTests
{
    readonly Database db = new(Path.Combine(TestData.Folder(), "replays.db"));

    [Fact]
    public void ListsAreCreatedByNameRulesNotifiedAndDeleted()
    {
        // A new database already holds a list named "Streamers".
        Assert.Contains(db.PlayerLists(), l => l.Name == "Streamers");
        // The name is trimmed. Another list whose name differs only by case is rejected, as are
        // blank names and names over 80 characters.
        var id = db.CreatePlayerList("  Rivals ", notify: false);
        Assert.Throws<ArgumentException>(() => db.CreatePlayerList("rivals", true));
        Assert.Throws<ArgumentException>(() => db.CreatePlayerList(" ", true));
        Assert.Throws<ArgumentException>(() => db.CreatePlayerList(new string('x', 81), true));

        db.SetPlayerListNotifications(id, true);
        Assert.True(db.PlayerLists().Single(l => l.Id == id) is { Name: "Rivals", Notify: true });
        db.DeletePlayerList(id);
        Assert.DoesNotContain(db.PlayerLists(), l => l.Id == id);
    }

    [Fact]
    public void MembersNeedValidAccountIdsAndCountTheirReplays()
    {
        var id = db.CreatePlayerList("Rivals", false);
        // A malformed account id throws. An upper-cased id is accepted and matches the same
        // member, so adding it again returns false.
        Assert.Throws<ArgumentException>(() => db.AddListMember(id, "not-an-account", "X"));
        Assert.True(db.AddListMember(id, TestData.Rival.ToUpperInvariant(), "Added name"));
        Assert.False(db.AddListMember(id, TestData.Rival, "Again"));
        Assert.True(db.AddListMember(id, new string('a', 32), "Never seen"));
        db.Save(TestData.Match("a", DateTime.UtcNow, TestData.Player(1, TestData.Owner, "Owner", owner: true), TestData.Player(2, TestData.Rival, "Rival name")));

        var members = db.ListMembers(id);
        // The member takes the name from the replay in place of the name it was added with, and a
        // member never seen has 0 replays and a dash for last seen.
        Assert.Contains(members, m => m is { AccountId: TestData.Rival, Name: "Rival name", Replays: 1 });
        Assert.Contains(members, m => m is { Name: "Never seen", Replays: 0, LastSeen: "—" });
        Assert.Equal(["a"], db.ReplaysWithPlayer(TestData.Rival).Select(m => m.Id));

        db.RemoveListMember(id, TestData.Rival);
        Assert.Equal([new string('a', 32)], db.ListMembers(id).Select(m => m.AccountId));
    }

    [Fact]
    public void EncountersAreClaimedOncePerMatchForNotifyingLists()
    {
        var notify = db.CreatePlayerList("Rivals", true);
        var quiet = db.CreatePlayerList("Quiet", false);
        db.AddListMember(notify, TestData.Rival, "Rival");
        db.AddListMember(quiet, TestData.Rival, "Rival");
        var match = TestData.Match("a", DateTime.UtcNow, TestData.Player(2, TestData.Rival, "Rival"), TestData.Player(3, "fedcba9876543210fedcba9876543211", "Bot", bot: true));

        // Only the notifying list yields an encounter, and it names only the rival.
        var encounter = Assert.Single(db.ClaimListEncounters(match));
        Assert.Equal("Rivals: Rival", encounter.ListName + ": " + string.Join(",", encounter.Players));
        // A second claim for the same match yields nothing, and neither does a match with an empty
        // fingerprint.
        Assert.Empty(db.ClaimListEncounters(match));
        match.Fingerprint = "";
        Assert.Empty(db.ClaimListEncounters(match));
    }
}
