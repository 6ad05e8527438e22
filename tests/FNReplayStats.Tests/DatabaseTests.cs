/*
 * Tests the match database, each test using its own file in a fresh folder. Covered are summary,
 * recent and full loads; refusing an older parse; adopting the stored row on archive import;
 * renaming; import status; and stopped automatic retries.
 */
namespace FNReplayStats.Tests;

public class DatabaseTests
{
    readonly Database db = new(Path.Combine(TestData.Folder(), "replays.db"));

    /// <summary>
    /// The inventory frame lets tests tell a summary load, which drops it, from a full load, which
    /// keeps it.
    /// </summary>
    static Match Sample(string id, DateTime played)
    {
        var match = TestData.Match(id, played, TestData.Player(1, TestData.Owner, "Owner", owner: true, placement: 1),
            TestData.Player(2, TestData.Rival, "Rival"));
        match.Inventory = [new InventoryFrame(1, 1, [new("WID_Rifle_Assault", 1)])];
        return match;
    }

    [Fact]
    public void SavedMatchLoadsBackAsSummaryRecentPageAndFullMatch()
    {
        Assert.True(db.Save(Sample("a", new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc))));
        Assert.True(db.Save(Sample("b", new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc))));

        // Summaries come newest first and carry no inventory; LoadRecent(1) gives only the newest
        // match.
        Assert.Equal(["b", "a"], db.Load().Select(m => m.Id));
        Assert.Empty(db.Load()[0].Inventory);
        Assert.Equal(["b"], db.LoadRecent(1).Select(m => m.Id));
        var full = db.LoadMatch("a")!;
        Assert.Single(full.Inventory);
        Assert.Equal("Owner", full.Focus("")!.Name);
        Assert.Null(db.LoadMatch("missing"));
        // Match a is stored under the fingerprint fp-a, and it is current only for the exact
        // parser version it was saved with.
        Assert.True(db.Contains("fp-a") && db.IsCurrent("fp-a", ReplayParser.Version) && !db.IsCurrent("fp-a", ReplayParser.Version + 1));
    }

    [Fact]
    public void OlderParseIsKeptOutAndArchiveImportAdoptsTheStoredRow()
    {
        db.Save(Sample("a", DateTime.UtcNow));
        var older = Sample("a", DateTime.UtcNow);
        older.ParserVersion--;
        older.Mode = "Playlist_DefaultDuo";
        // A save from a lower parser version is refused and leaves the stored mode unchanged.
        Assert.False(db.Save(older));
        Assert.Equal("Playlist_DefaultSolo", db.LoadMatch("a")!.Mode);

        var archived = Sample("other-id", DateTime.UtcNow);
        archived.Fingerprint = "fp-a";
        archived.FileName = "hash.replay";
        archived.ParserVersion++;
        // An archive import whose fingerprint matches a stored row takes over that row's id and
        // file name, so no second row appears.
        Assert.True(db.Save(archived, fromArchive: true));
        Assert.Equal(("a", "a.replay"), (archived.Id, archived.FileName));
        Assert.Single(db.Load());
    }

    [Fact]
    public void RenameKeepsOneToOneHundredSixtyCharacters()
    {
        db.Save(Sample("a", DateTime.UtcNow));
        // Names are trimmed; blank names and names over 160 characters throw, and exactly 160
        // characters is kept.
        db.Rename("a", "  Final circle  ");
        Assert.Equal("Final circle", db.Load()[0].DisplayName);
        Assert.Throws<ArgumentException>(() => db.Rename("a", "   "));
        Assert.Throws<ArgumentException>(() => db.Rename("a", new string('x', 161)));
        db.Rename("a", new string('x', 160));
        Assert.Equal(160, db.LoadMatch("a")!.CustomName!.Length);
    }

    [Fact]
    public void ImportStatusIsListedWithItsLatestState()
    {
        db.Status("one.replay", "Parsing", "Reading");
        // A second status for the same file replaces the first, so one row shows the latest state.
        db.Status("one.replay", "Imported", "Parsed and stored");
        var row = Assert.Single(db.Imports());
        Assert.Contains("State = Imported", row.ToString());
    }

    [Fact]
    public void StoppedRetriesApplyOnlyToTheSameFileUntilResumed()
    {
        var write = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // A stop is tied to the file's name, size and write time; a change in size or time means
        // the file is not stopped, and resuming clears the stop.
        db.StopAutomatic("one.replay", 10, write);
        Assert.True(db.IsStopped("one.replay", 10, write));
        Assert.False(db.IsStopped("one.replay", 11, write));
        Assert.False(db.IsStopped("one.replay", 10, write.AddSeconds(1)));
        db.ResumeAutomatic("one.replay");
        Assert.False(db.IsStopped("one.replay", 10, write));
    }
}
