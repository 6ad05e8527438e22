using System.IO;
using System.Text.Json;
namespace FNReplayStats;

/// <summary>
/// The user's settings, kept as JSON in the data folder. A missing file gives the defaults; an
/// unreadable one throws.
/// </summary>
public sealed class Settings
{
    public string PlayerAccountId { get; set; } = "";
    public bool AutoUpdate { get; set; } = true;
    public string ReplayFolder { get; set; } = @"%LOCALAPPDATA%\FortniteGame\Saved\Demos";
    public string ArchiveFolder { get; set; } = "";
    public bool ArchiveEnabled { get; set; }
    public bool ImportNotifications { get; set; } = true;
    public string Theme { get; set; } = "auto";
    public string MapModeOverride { get; set; } = "auto";
    public string MapImageFolder { get; set; } = "";

    public static string DataFolder => Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FNReplayStats")).FullName;
    static string FilePath => Path.Combine(DataFolder, "settings.json");

    public static string Expand(string path) => Environment.ExpandEnvironmentVariables(path);

    public static Settings Load() => File.Exists(FilePath)
        ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? throw new InvalidDataException("Settings are empty.")
        : new Settings();

    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
