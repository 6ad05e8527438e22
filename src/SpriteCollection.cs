/*
 * Defines a fixed roster of sprite species, derives each species' variant item ids and collection
 * numbers, and reads which sprite collections an account has confirmed as mastered. Variants are
 * built on demand from a Species record: the base keeps the species' id, number and starter flag,
 * and each of the three variant kinds adds a suffix and offsets the number. Collection ids drop a
 * trailing "_Variant_A". Mastery confirmations come from a JSON file in the given data folder and
 * are returned as a case-insensitive set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace FNReplayStats;

public static class SpriteCollection
{
    public static Variant Base(Species sprite) => new(sprite.ItemId, sprite.BaseNumber, sprite.Starter);
    /// <summary>
    /// Variant numbers fill the slots after the base. For example, Re-Pete at 5 gives Fortune 6,
    /// Cursed 7 and Liquid Gold 8, so species with variants are spaced by 4. A species without
    /// variants gives null here and in the next two methods.
    /// </summary>
    public static Variant? Fortune(Species sprite) => sprite.HasVariants
        ? new Variant(sprite.ItemId + "_Variant_Jeweled", sprite.BaseNumber + 1, false)
        : null;
    public static Variant? Cursed(Species sprite) => sprite.HasVariants
        ? new Variant(sprite.ItemId + "_Variant_Cursed", sprite.BaseNumber + 2, false)
        : null;
    public static Variant? LiquidGold(Species sprite) => sprite.HasVariants
        ? new Variant(sprite.ItemId + "_Variant_LiquidGold", sprite.BaseNumber + 3, false)
        : null;
    public static string CollectionId(string itemId)
    {
        var key = Catalog.Key(itemId);
        const string oldSuffix = "_Variant_A";
        // The suffix test ignores case, so "X_variant_a" also becomes "X". Any other key is
        // returned unchanged.
        return key.EndsWith(oldSuffix, StringComparison.OrdinalIgnoreCase)
            ? key[..^oldSuffix.Length]
            : key;
    }

    public static HashSet<string> ConfirmedMastery(string dataFolder, string account)
    {
        var collections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A blank account, a missing file, null JSON or a read or parse failure each gives an
        // empty set instead of throwing.
        if (string.IsNullOrWhiteSpace(account)) return collections;
        var path = Path.Combine(dataFolder, "c7ms-sprite-mastery.json");
        if (!File.Exists(path)) return collections;
        try
        {
            var byAccount = JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(path));
            if (byAccount is null) return collections;
            // Account keys are compared ignoring case, so entries that differ only in case are
            // merged. A null array adds nothing.
            foreach (var entry in byAccount.Where(entry => entry.Key.Equals(account, StringComparison.OrdinalIgnoreCase)))
                collections.UnionWith(entry.Value ?? []);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            System.Diagnostics.Trace.WriteLine("Sprite mastery confirmations could not be read. " + exception.Message);
        }
        return collections;
    }

    /// <summary>
    /// The last three species have no variants, so their numbers run 57, 58, 59 instead of stepping
    /// by 4.
    /// </summary>
    public static IReadOnlyList<Species> TreasureHunters { get; } =
    [
        new("ESD_PeelyBoneSprite", "Halfpeel'd Sprite", "Rare", 1, true),
        new("ESD_ParrotSprite", "Re-Pete Sprite", "Rare", 5, true),
        new("ESD_BarrelOfFishSprite", "Barry O'Fish Sprite", "Rare", 9, true),
        new("ESD_CompassSprite", "Wayfinder Sprite", "Rare", 13),
        new("ESD_TreasureChestSprite", "Chester Sprite", "Epic", 17),
        new("ESD_UnbotheredFishSprite", "Kelper Sprite", "Epic", 21),
        new("ESD_TreasureMapSprite", "Exmarks Sprite", "Epic", 25),
        new("ESD_SquibblySprite", "lil' Squibbly Sprite", "Epic", 29),
        new("ESD_PirateCalamariSprite", "Squiplash Sprite", "Epic", 33),
        new("ESD_PlaymakerBrewerySprite", "Lil' Flacke Sprite", "Legendary", 37),
        new("ESD_RookGeckoSprite", "Lil' Uzi Vert Jr. Sprite", "Legendary", 41),
        new("ESD_WhiteTigerSprite", "Sir Oscar the Second Sprite", "Legendary", 45),
        new("ESD_CoinPileSprite", "Plundarrgh Sprite", "Mythic", 49),
        new("ESD_DaffodilChurnSprite", "Mini Miku Sprite", "Mythic", 53),
        new("ESD_FeedJetSprite", "Transponder Snail Sprite", "Legendary", 57, HasVariants: false),
        new("ESD_StarLightSprite", "Sweet Dreams Sprite", "Mythic", 58, HasVariants: false),
        new("ESD_YortMeleeSprite", "Zee Sprite", "Mythic", 59, HasVariants: false)
    ];

    public sealed record Species(string ItemId, string Name, string Rarity, int BaseNumber,
        bool Starter = false, bool HasVariants = true);
    public sealed record Variant(string ItemId, int Number, bool Starter);
}
