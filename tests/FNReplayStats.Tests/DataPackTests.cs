/*
 * Tests data packs and the maps they carry. A pack can be a zip file or a loose folder. The map
 * archive reads a version manifest plus optional camera metadata to place world positions on the
 * map image. Packs with missing, escaping or case-duplicate entries are rejected, and season names
 * are shortened into labels.
 */
using System.IO.Compression;

namespace FNReplayStats.Tests;

public class DataPackTests
{
    /// <summary>
    /// Version 43.10 names a map image and a metadata file; 42.00 names neither.
    /// </summary>
    const string Manifest = """{"versions":[{"version":"43.10","path":"43.10","mapFile":"island.png","mapMetaFile":"meta.json"},{"version":"42.00","path":"42.00"}]}""";
    const string Meta = """{"maps":[{"imageFile":"island.png","imageWidth":1024,"imageHeight":1024,"camera":{"orthoWidth":200000,"worldOffsetX":1000,"worldOffsetY":0,"rotation":0}}]}""";

    /// <summary>
    /// The zip is disposed when the method returns, so the archive is complete before a store opens
    /// the returned path.
    /// </summary>
    static string Pack(params (string Name, string Text)[] entries)
    {
        var path = Path.Combine(TestData.Folder(), "DataPack.fnpak");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        return path;
    }

    /// <summary>
    /// The minimum entry set a pack needs; dropping its first entry, pack.json, makes the pack
    /// invalid.
    /// </summary>
    static readonly (string, string)[] Required =
        [("pack.json", "{}"), ("items.json", "[]"), ("seasons.json", "[]"), ("maps/manifest.json", Manifest), ("maps/43.10/island.png", "png")];

    [Fact]
    public async Task APackedStoreServesItsEntriesAndCalibratedMaps()
    {
        var path = Pack([.. Required, ("maps/43.10/meta.json", Meta)]);
        using var store = new DataPackStore(path);
        Assert.True(store.IsPacked);
        Assert.Equal(Path.Combine(Path.GetDirectoryName(path)!, "DataPack"), store.Root);
        Assert.Equal("{}", store.ReadAllText("pack.json"));
        Assert.False(store.Exists("missing.json"));

        var archive = new BundledMapArchive(store);
        // Only 43.10 is listed, because 42.00 has no map file.
        Assert.Equal(["43.10"], (await archive.ListAsync(false)).Select(c => c.Version));
        var artwork = await archive.GetAsync("43.10", "br", false);
        Assert.Equal((200000.0, 200000.0, false), (artwork.Frame!.Width, artwork.Frame.Height, artwork.Frame.Fitted));
        // Expected trace: an orthographic width of 200000 gives a 200000-square frame. An x equal
        // to the x offset 1000 projects to 0.5, and y 50000 is a quarter of the width past the
        // centre, which gives 0.75.
        Assert.Equal((0.5, 0.75), artwork.Frame.Project(new Position(1000, 50000, 0)));
        // A mode key with no map for the version throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => archive.GetAsync("43.10", "zb", false));
    }

    [Fact]
    public async Task ALooseMapWithoutMetadataHasNoFrame()
    {
        var root = TestData.Folder();
        Directory.CreateDirectory(Path.Combine(root, "43.10"));
        File.WriteAllText(Path.Combine(root, "manifest.json"), Manifest);
        File.WriteAllText(Path.Combine(root, "43.10", "island.png"), "png");

        // A loose folder without the metadata file still yields the image, but with no frame to
        // project onto.
        var artwork = await new BundledMapArchive(root).GetAsync("43.10", "br", false);
        Assert.Null(artwork.Frame);
        Assert.Equal(Path.Combine(root, "43.10", "island.png"), artwork.ImagePath);
    }

    [Fact]
    public void PacksWithMissingUnsafeOrDuplicateEntriesAreRefused()
    {
        // The pack is refused in each case: pack.json missing, an entry that climbs out of the
        // root, an entry that differs from items.json only by case, or a relative path that climbs
        // out.
        Assert.Throws<InvalidDataException>(() => new DataPackStore(Pack(Required[1..])));
        Assert.Throws<InvalidDataException>(() => new DataPackStore(Pack([.. Required, ("../outside.json", "{}")])));
        Assert.Throws<InvalidDataException>(() => new DataPackStore(Pack([.. Required, ("Items.json", "[]")])));
        Assert.Throws<InvalidDataException>(() => DataPack.SafePath(TestData.Folder(), "maps/../../x"));
    }

    [Fact]
    public void ALooseStoreReadsFilesUnderItsRootOnly()
    {
        var root = TestData.Folder();
        File.WriteAllText(Path.Combine(root, "pack.json"), "{}");
        using var store = new DataPackStore(root);
        Assert.False(store.IsPacked);
        Assert.Equal("{}", store.ReadAllText("pack.json"));
        // A path that resolves outside the store's root is refused.
        Assert.Throws<InvalidDataException>(() => store.RelativePath(Path.Combine(root, "..", "x.json")));
    }

    [Fact]
    public void SeasonLabelsAndNamesFallBackToTheVersion()
    {
        // Chapter and season numbers are kept, with "MS" for a mini season and "PS" for a
        // pre-season.
        Assert.Equal("C5S3", SeasonCatalog.ShortLabel("Chapter 5, Season 3"));
        Assert.Equal("C4MS2", SeasonCatalog.ShortLabel("Chapter 4, Mini Season 2"));
        Assert.Equal("C3PS", SeasonCatalog.ShortLabel("Chapter 3, Pre-Season"));
        var seasons = new SeasonCatalog();
        Assert.Equal("Unknown season", seasons.Name("main"));
    }
}
