/*
 * Shared helpers that give each test its own temp folder and build Match and Participant values
 * with fixed ids.
 */
namespace FNReplayStats.Tests;

/// <summary>Temporary folders and matches shaped the way ReplayParser builds them.</summary>
static class TestData
{
    /// <summary>
    /// Fixed account ids let tests find a known player, as match.Focus(TestData.Owner) does.
    /// </summary>
    public const string Owner = "0123456789abcdef0123456789abcdef";
    public const string Rival = "fedcba9876543210fedcba9876543210";

    public static string Folder()
    {
        // A new GUID per call keeps tests apart; nothing here deletes the folders afterwards.
        var path = Path.Combine(Path.GetTempPath(), "fnstats-tests", Guid.NewGuid().ToString("N"));
        return Directory.CreateDirectory(path).FullName;
    }

    /// <summary>
    /// The id is passed to the constructor twice, and the remaining fields get fixed placeholder
    /// values.
    /// </summary>
    public static Participant Player(int id, string account, string name, bool owner = false, bool bot = false, int? placement = null, uint kills = 0) =>
        new(id, account, name, bot, "WIN", id, placement, kills, "", owner, [], null!);

    public static Match Match(string id, DateTime played, params Participant[] players) => new()
    {
        Id = id, Fingerprint = "fp-" + id, FileName = id + ".replay", PlayedAt = played, ParserVersion = ReplayParser.Version,
        Mode = "Playlist_DefaultSolo", Branch = "++Fortnite+Release-43.10-CL-1", Personal = new(0, 0, 0, 0, 0, 0, 0, 0),
        Players = [.. players]
    };
}
