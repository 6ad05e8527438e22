/*
 * Classifies replay actor paths as chests by the last dot-separated segment, maps them to display
 * categories, and aggregates chest activity. Counts tallies opened and destroyed events per type,
 * Describe formats such counts as text, and SeasonTotal and SeasonCounts roll stored per-match
 * results up for one season. Both season methods keep only Battle Royale matches whose season,
 * taken from the branch's major version, matches and whose focused player for the account is the
 * owner.
 */
namespace FNReplayStats;

public static class ChestTracking
{
    /// <summary>
    /// Specific classes are tested before the IsChest fallback, so a path ending
    /// ".AlwaysSpawn_RareChest_C" gives "Rare chest", one ending ".Tiered_Chest_Athena_C" falls
    /// through to "Normal chest", and a non-chest gives null.
    /// </summary>
    public static string? Type(string path)
    {
        return path.Split('.').Last() switch
        {
            "AlwaysSpawn_RareChest_C" => "Rare chest",
            "B_TieredChest_Relics_C" or "B_SpritePosters_Booty_Chest_C" => "Sprite chest",
            "B_Athena_BuriedChest_Chest_C" or "B_Athena_BuriedChest_RelicFinder_C" => "Buried chest",
            "B_DreamFog_Container_Child_C" => "Special chest",
            _ when IsChest(path) => "Normal chest",
            _ => null
        };
    }

    public static bool IsChest(string path)
    {
        return path.Split('.').Last() switch
        {
            "Tiered_Chest_Athena_C" or "AlwaysSpawn_NormalChest_C" or "AlwaysSpawn_RareChest_C" or
            "Tiered_Chest_Athena_FactionChest_NoLocks_C" or "Tiered_Chest_5_Child_C" or
            "B_TieredChest_Relics_C" or "B_Athena_BuriedChest_Chest_C" or "B_DreamFog_Container_Child_C" or
            "B_Athena_BuriedChest_RelicFinder_C" or "B_SpritePosters_Booty_Chest_C" => true,
            _ => false
        };
    }

    public static bool IsBattleRoyale(string mode)
    {
        return Catalog.Key(mode).ToLowerInvariant() switch
        {
            "defaultsolo" or "defaulttrio" or "defaultduo" or "trios" or "defaultsquad" or
            "nobuildbr_solo" or "nobuildbr_trio" or "nobuildbr_duo" or "nobuildbr_squad" or
            "nobuildbr_solo_ranked" or "nobuildbr_trio_ranked" or "nobuildbr_duo_ranked" or "nobuildbr_squad_ranked" or
            "defaultsolo_ranked" or "defaulttrio_ranked" or "defaultduo_ranked" or "defaultsquad_ranked" => true,
            _ => false
        };
    }

    /// <summary>
    /// Keeps the text before the first dot of the parsed version, so "12.41" gives "12"; a null
    /// parse gives null.
    /// </summary>
    public static string? Season(string? branch)
    {
        return ReplayVersion.Parse(branch)?.Split('.')[0];
    }

    public static (long Chests, int MissingChestData, int AccountBrMatches) SeasonTotal(IEnumerable<Match> matches, string? account, string season)
    {
        var seasonMatches = matches
            .Where(m => season != null && Season(m.Branch) == season && IsBattleRoyale(m.Mode) && m.Focus(account)?.Owner == true)
            .ToList();
        // Matches without a stored total add 0 to the sum but are counted as missing, so callers
        // can tell the sum may be low.
        return (seasonMatches.Sum(m => m.ChestsTotal ?? 0), seasonMatches.Count(m => m.ChestsTotal == null), seasonMatches.Count);
    }

    public static List<ChestCount> Counts(IEnumerable<ChestEvent> events)
    {
        // Actions other than "Opened" or "Destroyed" still create a group for their type but add
        // to neither column.
        return events.GroupBy(e => e.Type)
            .Select(g => new ChestCount(g.Key, g.Count(e => e.Action == "Opened"), g.Count(e => e.Action == "Destroyed")))
            .OrderBy(c => c.Type)
            .ToList();
    }

    public static string Describe(IEnumerable<ChestCount> counts)
    {
        var list = counts.ToList();
        return $"{list.Sum(c => c.Total):N0} total · {list.Sum(c => c.Opened):N0} opened · {list.Sum(c => c.Destroyed):N0} destroyed\n" +
               string.Join("\n", list.Select(c => $"{c.Type}: {c.Total:N0} (opened {c.Opened}, destroyed {c.Destroyed})"));
    }

    public static List<ChestCount> SeasonCounts(IEnumerable<Match> matches, string? account, string season)
    {
        return matches
            .Where(m => season != null && Season(m.Branch) == season && IsBattleRoyale(m.Mode) && m.Focus(account)?.Owner == true)
            .SelectMany(m => m.ChestCounts ?? (m.ChestsOpened is { } opened ? [new ChestCount("Legacy opened count · rescan for types", opened, 0)] : []))
            .GroupBy(c => c.Type)
            .Select(g => new ChestCount(g.Key, g.Sum(c => c.Opened), g.Sum(c => c.Destroyed)))
            .OrderBy(c => c.Type)
            .ToList();
    }
}
