/*
 * Defines the stored replay match, a catalog that maps internal ids to display names and images,
 * and a resolver for outfit image files. Match holds one replay's data, and Summary gives a light
 * copy of it. Catalog merges data-pack overrides, an optional weapon-names file and bundled
 * lookups into one case-insensitive index. It inserts them in that order, so TryAdd keeps the
 * earliest entry for a key. WeaponName steps through several fallbacks to turn an elimination's
 * cause into readable text.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
namespace FNReplayStats;

public sealed class Match : IJsonOnDeserialized {
    public string Id { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string FileName { get; set; } = "";
    public int ParserVersion { get; set; }
    public PersonalStats Personal { get; set; } = null!;
    public List<ExtractedSprite>? ExtractedSprites { get; set; }
    public string? CustomName { get; set; }
    [JsonIgnore]
    public string DisplayName => !string.IsNullOrWhiteSpace(CustomName) ? CustomName
        : Path.GetFileNameWithoutExtension(FileName);
    public DateTime PlayedAt { get; set; }
    public double Duration { get; set; }
    public string Mode { get; set; } = "Unknown";
    public string Branch { get; set; } = "";
    public int? Placement { get; set; }
    public bool CrownVictory { get; set; }
    public uint? Kills { get; set; }
    public int? ChestsOpened { get; set; }
    public List<ChestCount>? ChestCounts { get; set; }
    public double? UnidentifiedTier3RewardTime { get; set; }
    public List<double>? UnidentifiedTier3RewardTimes { get; set; }
    [JsonIgnore]
    public int? ChestsTotal => ChestCounts?.Sum(count => count.Total) ?? ChestsOpened;
    public List<ChestEvent> ChestEvents { get; set; } = [];
    public List<string> TreasurePrizeIds { get; set; } = [];
    public uint? Damage { get; set; }
    public uint? DamageTaken { get; set; }
    public float? Accuracy { get; set; }
    public List<Participant> Players { get; set; } = [];
    public List<Elimination> Eliminations { get; set; } = [];
    public List<Storm> Storms { get; set; } = [];
    public List<InventoryFrame> Inventory { get; set; } = [];
    public List<ItemRemoval> ItemRemovals { get; set; } = [];
    public List<SpriteFrame> SpriteInventory { get; set; } = [];
    public List<ItemTransfer> ItemTransfers { get; set; } = [];
    public List<BusFlight> BusFlights { get; set; } = [];
    public List<VitalFrame> Vitals { get; set; } = [];
    /// <summary>
    /// Strips "Wanted poster" entries after every load, so stored data and ChestsTotal never count
    /// them.
    /// </summary>
    void IJsonOnDeserialized.OnDeserialized() {
        ChestCounts?.RemoveAll(count => count.Type == "Wanted poster");
        ChestEvents.RemoveAll(e => e.Type == "Wanted poster");
    }
    /// <summary>
    /// A blank account id selects the player marked as owner; otherwise it matches the account id
    /// ignoring case, and returns null when nothing matches.
    /// </summary>
    public Participant? Focus(string? accountId) => string.IsNullOrWhiteSpace(accountId)
        ? Players.FirstOrDefault(p => p.Owner)
        : Players.FirstOrDefault(p => p.AccountId.Equals(accountId, StringComparison.OrdinalIgnoreCase));
    public Match Summary() {
        // MemberwiseClone is shallow, so lists not replaced below, such as Eliminations, Storms,
        // BusFlights and ChestCounts, stay shared with the original. Each player is copied with
        // `with`, and its Route is cut to just its landing, or emptied when there is none.
        Match summary = (Match)MemberwiseClone();
        summary.Players = Players.Select(p => p with { Route = p.Landing is { } landing ? [landing] : [] }).ToList();
        summary.Inventory = [];
        summary.Vitals = [];
        summary.ItemRemovals = [];
        summary.SpriteInventory = [];
        summary.ItemTransfers = [];
        summary.ChestEvents = [];
        return summary;
    }
}
public record Lookup(string Kind, string Id, string Name, string Image, double? Size = null, double? CenterX = null, double? CenterY = null, string? Code = null, string? Rarity = null);
public sealed class Catalog {
    /// <summary>
    /// Entries are Lazy so the local-image lookup for override entries runs on the first Find
    /// rather than during construction.
    /// </summary>
    readonly Dictionary<string, Lazy<Lookup>> index = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Lookup> weaponCodes = new(StringComparer.OrdinalIgnoreCase);
    public Catalog() {
        List<Lookup> lookups = System.Text.Json.JsonSerializer.Deserialize<List<Lookup>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "lookups.json"))) ?? [];
        string weaponNames = Path.Combine(AppContext.BaseDirectory, "Data", "weapon-names.json");
        if (File.Exists(weaponNames))
            lookups.InsertRange(0, System.Text.Json.JsonSerializer.Deserialize<List<Lookup>>(File.ReadAllText(weaponNames)) ?? []);
        const string packFile = "items.json";
        List<Lookup> overrides = DataPack.Exists(Path.Combine(DataPack.Root, packFile))
            ? (System.Text.Json.JsonSerializer.Deserialize<List<Lookup>>(DataPack.ReadAllText(Path.Combine(DataPack.Root, packFile)),
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [])
            : [];
        lookups.InsertRange(0, overrides);
        for (int i = 0; i < lookups.Count; i++) {
            Lookup item = lookups[i];
            // Map ids are keyed by ReplayVersion.Parse, while every other kind uses Key, so
            // lookups and Find must key ids the same way.
            string key = item.Kind == "map" ? ReplayVersion.Parse(item.Id) : Key(item.Id);
            // Only entries from the data-pack overrides, which sit at the front of the list, have
            // their image resolved locally, and only for weapon and outfit kinds; a missing local
            // image becomes "".
            bool resolveImage = i < overrides.Count && item.Kind is "weapon" or "outfit";
            if (key != null)
                index.TryAdd($"{item.Kind}:{key}", new Lazy<Lookup>(() => resolveImage
                    ? item with { Image = DataPack.LocalImage(item.Image) ?? "" } : item));
            if (item.Kind == "weapon" && item.Code != null)
                weaponCodes.TryAdd(item.Code, item);
        }
    }
    /// <summary>
    /// Keeps the last dot-separated part and drops "Playlist_" in any case, e.g.
    /// "X.Y.Playlist_Solo" gives "Solo".
    /// </summary>
    public static string Key(string id) => id.Split('.').Last().Replace("Playlist_", "", StringComparison.OrdinalIgnoreCase);
    public Lookup? Find(string kind, string? id) => id is null ? null : index.GetValueOrDefault($"{kind}:{(kind == "map" ? ReplayVersion.Parse(id) : Key(id))}")?.Value;
    /// <summary>
    /// For weapons, InventoryProjection.ResourceName is tried before the catalog; an unknown id
    /// comes back unchanged, and a null id gives "Unknown".
    /// </summary>
    public string Name(string kind, string? id) => (kind == "weapon" && id is not null ? InventoryProjection.ResourceName(id) : null) ?? Find(kind, id)?.Name ?? id ?? "Unknown";
    public string WeaponName(Elimination e) {
        if (e.WeaponId is { } resource) return Find("weapon", resource)?.Name.Trim() ?? Key(resource);
        Lookup? byCause = Find("weapon", e.Cause);
        if (byCause is not null) return byCause.Name.Trim();
        string code = e.Cause.Split('.').Last();
        if (weaponCodes.TryGetValue(code, out Lookup? coded)) return coded.Name.Trim();
        // Takes CauseCode if set, else parses text like "Cause 12" to 12; other text leaves it
        // null.
        int? number = e.CauseCode ?? (e.Cause.StartsWith("Cause ") && int.TryParse(e.Cause[6..], out int n) ? n : null);
        // Event weapon codes use their own table, where 1 means a ranged weapon rather than fall
        // damage.
        if (e.EventWeaponCode) return number switch {
            1 => "Ranged weapon", 2 => "Pistol", 3 => "Shotgun", 4 => "Assault rifle",
            5 => "SMG", 6 => "Sniper rifle", 7 => "Grenade launcher", 8 => "Rocket launcher",
            9 => "Bow", 10 => "Minigun", 11 => "LMG", 12 => "Aircraft gun",
            13 => "Melee weapon", 14 => "Harvesting tool", _ => "Unknown weapon"
        };
        // Unmatched causes fall back to text: "Cause 99" becomes "Unknown weapon (cause 99)", and
        // a code like "AssaultRifle" is split at its case change into "Assault Rifle".
        return number switch {
            0 => "Storm", 50 => "Unspecified", 1 => "Fall damage", 2 => "Pistol", 3 => "Shotgun",
            4 => "Assault rifle", 5 => "SMG", 6 => "Sniper rifle",
            _ => e.Cause.StartsWith("Cause ") ? $"Unknown weapon ({e.Cause.ToLowerInvariant()})" : Regex.Replace(code, "([a-z])([A-Z])", "$1 $2")
        };
    }
}
public sealed class OutfitImages {
    readonly string? folder;
    readonly bool explicitFolder;
    readonly Dictionary<string, string> files = new(StringComparer.OrdinalIgnoreCase);
    public OutfitImages(string? configured, string directoryName = "fnitem") {
        // A configured folder that exists wins and is marked explicit. Otherwise, when not packed,
        // it searches upward from the app folder for the first ancestor holding directoryName.
        if (!string.IsNullOrWhiteSpace(configured) && Directory.Exists(Settings.Expand(configured))) {
            folder = Settings.Expand(configured);
            explicitFolder = true;
        } else if (!DataPack.IsPacked) {
            // Resolve relative to the app folder, not the process working directory.
            for (DirectoryInfo? dir = new(AppContext.BaseDirectory); dir != null; dir = dir.Parent) {
                string candidate = Path.Combine(dir.FullName, directoryName);
                if (Directory.Exists(candidate)) { folder = candidate; break; }
            }
        }
        // Indexes the PNG files by name without extension; on a duplicate name the first file
        // found is kept.
        if (folder != null) foreach (string path in Directory.EnumerateFiles(folder, "*.png")) files.TryAdd(Path.GetFileNameWithoutExtension(path), path);
    }
    public string? Find(string? outfit, string? remote) {
        // Without an explicit folder, an existing data-pack image comes before a local file. With
        // one, the local file comes first and the remote image is only a fallback.
        if (!explicitFolder && remote is not null && DataPack.Exists(remote)) return remote;
        if (outfit is not null && files.TryGetValue(Catalog.Key(outfit), out string? local)) return local;
        return remote is not null && DataPack.Exists(remote) ? remote : null;
    }
}
public sealed record PlayerList(long Id, string Name, bool Notify, int Members);
public sealed record ListMember(string AccountId, string Name, int Replays, string LastSeen);
