/*
 * Holds the season name lookup and the store behind DataPack. SeasonCatalog loads seasons.json
 * through DataPack and maps a replay branch to a season label, trying the full patch before its
 * major number. DataPackStore either points at a loose folder or opens a .fnpak zip, which it
 * validates and indexes once. It then answers existence checks and reads by forward-slash relative
 * names, and a lock shared with Dispose serializes access to the archive.
 */
using System.IO;
using System.IO.Compression;
namespace FNReplayStats;

public sealed record SeasonEntry(string Patch, string Label);
public sealed class SeasonCatalog
{
    /// <summary>
    /// Labels matching the pattern are shortened, so Chapter 5, Season 2 becomes C5S2, Chapter 2,
    /// Mini Season 1 becomes C2MS1 and Chapter 1, Pre-Season becomes C1PS; any other label is
    /// returned unchanged.
    /// </summary>
    public static string ShortLabel(string label) =>
        System.Text.RegularExpressions.Regex.Match(label, @"^Chapter (\d+), (?:(Mini Season)(?: (\d+))?|(Pre-Season)|Season (\w+))")
            is { Success: true } m ? "C" + m.Groups[1].Value + (m.Groups[2].Success ? "MS" + m.Groups[3].Value : m.Groups[4].Success ? "PS" : "S" + m.Groups[5].Value) : label;
    readonly List<SeasonEntry> entries = [];
    public SeasonCatalog()
    {
        // A missing file leaves the catalog empty, so Name falls back to the version text or
        // Unknown season.
        string path = Path.Combine(DataPack.Root, "seasons.json");
        if (DataPack.Exists(path))
            entries = System.Text.Json.JsonSerializer.Deserialize<List<SeasonEntry>>(
                DataPack.ReadAllText(path), new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
    }
    public string Name(string branch)
    {
        string? version = ReplayVersion.Parse(branch);
        // When parsing fails, the major number is taken from a leading number or one after
        // release- or release_; a parsed 30.10 gives major 30, and an exact 30.10 entry is
        // preferred over a 30 entry.
        string major = version?.Split('.')[0] ?? System.Text.RegularExpressions.Regex.Match(branch, @"(?:release[-_]|^)(\d+)(?:\.|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Groups[1].Value;
        return entries.FirstOrDefault(e => e.Patch == version)?.Label ??
            entries.FirstOrDefault(e => e.Patch == major)?.Label ?? version ?? "Unknown season";
    }
}

public sealed class DataPackStore : IDisposable
{
    readonly Dictionary<string, ZipArchiveEntry> entries = new(StringComparer.OrdinalIgnoreCase);
    readonly ZipArchive? archive;
    readonly object gate = new();
    public string Root { get; }
    public bool IsPacked => archive is not null;
    public DataPackStore(string source)
    {
        source = Path.GetFullPath(source);
        // Any path not ending in .fnpak is treated as a loose folder with no index, and reads then
        // go straight to disk.
        if (!source.EndsWith(".fnpak", StringComparison.OrdinalIgnoreCase)) { Root = source; return; }
        // For an archive, Root is a virtual DataPack folder beside it, so full paths built from
        // Root map back to entry names.
        Root = Path.Combine(Path.GetDirectoryName(source)!, "DataPack");
        archive = ZipFile.OpenRead(source);
        try
        {
            foreach (var entry in archive.Entries)
            {
                // Names are normalized before the directory check, so a malformed folder entry
                // also throws.
                var name = Normalize(entry.FullName.TrimEnd('/'));
                if (entry.FullName.EndsWith('/')) continue;
                // The cap also keeps the entry length within the int buffer size used by
                // ReadAllBytes.
                if (entry.Length > 64 * 1024 * 1024) throw new InvalidDataException("Data-pack entry is too large: " + name);
                // Lookup ignores case, so two names that differ only in case count as duplicates.
                if (!entries.TryAdd(name, entry)) throw new InvalidDataException("Duplicate data-pack entry: " + name);
            }
            foreach (var required in new[] { "pack.json", "items.json", "seasons.json", "maps/manifest.json" })
                if (!entries.ContainsKey(required)) throw new InvalidDataException("Data pack is missing " + required + ".");
        }
        catch { archive.Dispose(); throw; }
    }
    static string Normalize(string relative)
    {
        // Rejects empty, rooted, colon-containing or backslash-containing names and any empty, .
        // or .. segment; for example, maps//a.png and /maps/a.png both throw.
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':') || relative.Contains('\\') ||
            relative.Split('/').Any(p => p is "." or ".." or "")) throw new InvalidDataException("Unsafe data-pack entry path.");
        return relative;
    }
    public string Location(string relative) => DataPack.SafePath(Root, Normalize(relative.Replace('\\', '/')));
    /// <summary>
    /// Uses the same trailing-separator prefix test as SafePath, so paths in a sibling folder do
    /// not match.
    /// </summary>
    public bool ContainsPath(string path) => Path.GetFullPath(path).StartsWith(Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// For example, Root C:\app\DataPack and C:\app\DataPack\maps\manifest.json give
    /// maps/manifest.json.
    /// </summary>
    public string RelativePath(string path) => Normalize(Path.GetRelativePath(Root, Path.GetFullPath(path)).Replace('\\', '/'));
    public bool Exists(string relative) { relative = Normalize(relative.Replace('\\', '/')); return archive is not null ? entries.ContainsKey(relative) : File.Exists(Location(relative)); }
    public byte[] ReadAllBytes(string relative)
    {
        relative = Normalize(relative.Replace('\\', '/'));
        if (archive is null) return File.ReadAllBytes(Location(relative));
        // ZipArchive does not support concurrent use and callers reach this through Task.Run, so
        // entry reads are serialized on the shared gate.
        lock (gate)
        {
            if (!entries.TryGetValue(relative, out var entry)) throw new FileNotFoundException("File missing from the data pack.", relative);
            using var source = entry.Open();
            using var buffer = new MemoryStream((int)entry.Length);
            source.CopyTo(buffer);
            return buffer.ToArray();
        }
    }
    /// <summary>
    /// Archive entries are fully buffered under the lock and returned as a read-only copy, so the
    /// stream stays usable after the lock is released.
    /// </summary>
    public Stream OpenRead(string relative) => archive is null ? File.OpenRead(Location(relative)) : new MemoryStream(ReadAllBytes(relative), writable: false);
    public string ReadAllText(string relative) { using var text = new StreamReader(OpenRead(relative), System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true); return text.ReadToEnd(); }
    public string? DeleteLooseDirectory(string dataDirectory)
    {
        // Returns null when no archive is in use or when Root holds no leftover loose folder with
        // pack.json.
        if (!IsPacked || !File.Exists(Path.Combine(Root, "pack.json"))) return null;
        string fullData = Path.GetFullPath(dataDirectory).TrimEnd(Path.DirectorySeparatorChar);
        string protectedPack = Root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Refuses when the data directory is Root itself or lies inside it.
        if (fullData.Equals(Root, StringComparison.OrdinalIgnoreCase) || fullData.StartsWith(protectedPack, StringComparison.OrdinalIgnoreCase)) return null;
        // Throws instead of deleting when Root is not named DataPack or is a reparse point, so the
        // recursive delete never follows a link.
        if (Path.GetFileName(Root) != "DataPack" || (File.GetAttributes(Root) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Unsafe legacy data-pack migration.");
        Directory.Delete(Root, recursive: true);
        // Returns the path of the folder that was deleted.
        return Root;
    }
    /// <summary>
    /// Taking the lock makes Dispose wait for any archive read in progress before closing the
    /// archive.
    /// </summary>
    public void Dispose() { lock (gate) { archive?.Dispose(); } }
}
