/*
 * Resolves where the application's bundled data lives and routes reads to it. Find walks upward
 * from the executable's folder, looking first for a DataPack.fnpak archive and then for a loose
 * DataPack folder holding pack.json. The lazily created DataPackStore wraps whichever one it
 * finds. The path helpers check whether a full path falls under the store's Root: if it does, they
 * read through the store, and otherwise they read from disk. BundledMapArchive uses the same route
 * to read maps/manifest.json and per-version metadata, and builds map artwork plus an optional
 * camera frame from them.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Threading;
namespace FNReplayStats;

public static class DataPack
{
    public static string Root { get { return Store.Value.Root; } }
    public static bool IsPacked { get { return Store.Value.IsPacked; } }
    /// <summary>
    /// The store is created on first access to Root, IsPacked or any read, so the search runs once
    /// per process and later calls reuse the same store.
    /// </summary>
    static readonly Lazy<DataPackStore> Store = new(() => new DataPackStore(Find()));

    static string Find()
    {
        // Each ancestor is checked archive-first, so an archive beats a loose folder in the same
        // directory, and the nearest directory with either one beats any farther one.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            var archive = Path.Combine(directory.FullName, "DataPack.fnpak");
            if (File.Exists(archive)) return archive;
            var loose = Path.Combine(directory.FullName, "DataPack");
            if (File.Exists(Path.Combine(loose, "pack.json"))) return loose;
        }
        // When nothing is found, this falls back to a DataPack folder beside the executable even
        // if it does not exist, so later Exists calls under it report false.
        return Path.Combine(AppContext.BaseDirectory, "DataPack");
    }
    public static bool Exists(string path)
    {
        // Web addresses are never looked up locally, even when they would resolve under Root.
        if (string.IsNullOrWhiteSpace(path) || (Uri.TryCreate(path, UriKind.Absolute, out var uri) &&
            (uri.Scheme == "http" || uri.Scheme == "https"))) return false;
        // Paths outside Root go to the file system, and paths inside it are turned into a
        // forward-slash relative name for the store.
        return !Store.Value.ContainsPath(path) ? File.Exists(path) : Store.Value.Exists(Store.Value.RelativePath(path));
    }
    public static Stream OpenRead(string path) =>
        !Store.Value.ContainsPath(path) ? File.OpenRead(path) : Store.Value.OpenRead(Store.Value.RelativePath(path));
    public static byte[] ReadAllBytes(string path) =>
        !Store.Value.ContainsPath(path) ? File.ReadAllBytes(path) : Store.Value.ReadAllBytes(Store.Value.RelativePath(path));
    public static string ReadAllText(string path)
    {
        using var text = new StreamReader(OpenRead(path));
        return text.ReadToEnd();
    }
    public static Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellation = default) =>
        Task.Run(() => ReadAllBytes(path), cancellation);

    public static void CleanupLegacyAssets(string dataDirectory)
    {
        // This runs only when an archive is in use and its virtual Root sits directly in the
        // application directory; for example, an archive in the base folder gives Root
        // base/DataPack, whose parent matches the trimmed base path.
        if (!IsPacked || !string.Equals(Path.GetDirectoryName(Root),
            Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase)) return;
        // Deletion errors are traced instead of thrown so startup continues, while other
        // exceptions, such as the InvalidDataException raised for a suspicious folder, still
        // propagate.
        try { Store.Value.DeleteLooseDirectory(dataDirectory); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { Trace.WriteLine("Legacy data-pack cleanup: " + exception.Message); }
    }
    public static string SafePath(string root, string relative)
    {
        // The trailing separator keeps a sibling folder such as DataPack2 from passing the prefix
        // test.
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The result must stay under root, and relative must be unrooted, contain no colon and
        // have no .. segment; for example, root C:\app\DataPack with maps/a.png gives
        // C:\app\DataPack\maps\a.png, while ../x throws.
        if (Path.IsPathRooted(relative) || relative.Contains(':') || !full.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase) ||
            relative.Split(['/', '\\']).Contains("..")) throw new InvalidDataException("Unsafe data-pack path.");
        return full;
    }
    public static string? LocalImage(string? image)
    {
        if (string.IsNullOrWhiteSpace(image) || (Uri.TryCreate(image, UriKind.Absolute, out var uri) &&
            (uri.Scheme == "http" || uri.Scheme == "https"))) return null;
        // Image names are resolved against Root, so a name that escapes Root throws instead of
        // returning null.
        var local = SafePath(Root, image);
        return Exists(local) ? local : null;
    }
}

public sealed class BundledMapArchive(string? folder = null) : IMapArchive
{
    /// <summary>
    /// With no folder given, the maps directory under DataPack.Root is used and reads go through
    /// the static DataPack routing.
    /// </summary>
    readonly string root = folder ?? Path.Combine(DataPack.Root, "maps");
    DataPackStore? store;
    /// <summary>
    /// Binding a specific store makes Exists and Read bypass the process-wide store.
    /// </summary>
    public BundledMapArchive(DataPackStore store) : this(Path.Combine(store.Root, "maps")) => this.store = store;
    bool Exists(string path) => store?.Exists(store.RelativePath(path)) ?? DataPack.Exists(path);

    Task<byte[]> Read(string path, CancellationToken cancellation) => store is null
        ? DataPack.ReadAllBytesAsync(path, cancellation)
        : Task.Run(() => store.ReadAllBytes(store.RelativePath(path)), cancellation);
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public async Task<IReadOnlyList<ArchiveChoice>> ListAsync(bool online, CancellationToken cancellation = default)
    {
        using var document = JsonDocument.Parse(await Read(Path.Combine(root, "manifest.json"), cancellation));
        // Versions with no modes are dropped, so GetAsync only ever picks a choice that has at
        // least one mode.
        return [.. document.RootElement.GetProperty("versions").EnumerateArray()
            .Select(e => JsonSerializer.Deserialize<ArchiveChoice>(e.GetRawText(), Json)!)
            .Where(e => e.Modes.Count > 0)];
    }

    public async Task<ArchiveArtwork> GetAsync(string version, string mode, bool online, CancellationToken cancellation = default)
    {
        // The manifest is re-read on every call, and the first version whose string matches
        // exactly is used.
        var choice = (await ListAsync(false, cancellation)).FirstOrDefault(e => e.Version == version)
            ?? throw new InvalidOperationException("The bundled data has no map for patch " + version + ".");
        var file = choice.ImageFor(mode) ?? throw new InvalidOperationException($"The bundled data has no {mode} map for patch {version}.");
        var image = DataPack.SafePath(root, choice.Path + "/" + file);
        if (!Exists(image)) throw new FileNotFoundException("Map missing from the installed data pack.", image);

        MapFrame? frame = null;
        // The frame stays null when there is no metadata file, no entry whose imageFile matches,
        // or no camera on that entry.
        if (choice.MapMetaFile is { } metaFile && Exists(DataPack.SafePath(root, choice.Path + "/" + metaFile)))
            using (var document = JsonDocument.Parse(await Read(DataPack.SafePath(root, choice.Path + "/" + metaFile), cancellation)))
                foreach (var map in document.RootElement.TryGetProperty("maps", out var maps) && maps.ValueKind == JsonValueKind.Array
                    ? maps.EnumerateArray().ToArray() : [])
                    if (map.GetProperty("imageFile").GetString() == file && map.TryGetProperty("camera", out var camera))
                    {
                        var orthoWidth = camera.GetProperty("orthoWidth").GetDouble();
                        // Height comes from worldAspectRatio when present and otherwise from the
                        // image's height-to-width ratio; for example, orthoWidth 2000 with a 1024
                        // by 512 image gives 1000.
                        var orthoHeight = orthoWidth * (map.TryGetProperty("worldAspectRatio", out var aspect)
                            ? aspect.GetDouble()
                            : map.GetProperty("imageHeight").GetDouble() / map.GetProperty("imageWidth").GetDouble());
                        var offsetX = camera.GetProperty("worldOffsetX").GetDouble();
                        var offsetY = camera.GetProperty("worldOffsetY").GetDouble();
                        var rotation = camera.GetProperty("rotation").GetDouble();
                        // Nonpositive sizes or non-finite values leave frame null, and either way
                        // the loop stops at the first matching entry.
                        if (orthoWidth <= 0 || orthoHeight <= 0 ||
                            !new[] { orthoWidth, orthoHeight, offsetX, offsetY, rotation }.All(double.IsFinite)) break;
                        frame = new MapFrame(orthoWidth, orthoHeight, offsetX, offsetY, rotation, false);
                        break;
                    }
        return new(version, mode, image, frame, "Bundled data pack");
    }
}
