/*
 * Maps a rarity value, using only its text after the last "::", case-insensitively, to a display
 * name and hex color.
 */
namespace FNReplayStats;

public static class ItemRarity
{
    /// <summary>
    /// Both "exotic" and "transcendent" become Exotic; null or anything else gives null.
    /// </summary>
    public static string? Name(string? value) => value?.Split("::").Last().ToLowerInvariant() switch
    {
        "common" => "Common", "uncommon" => "Uncommon", "rare" => "Rare", "epic" => "Epic",
        "legendary" => "Legendary", "mythic" => "Mythic", "exotic" or "transcendent" => "Exotic", _ => null
    };
    public static string? Color(string? value) => Name(value) switch
    {
        "Common" => "#929292", "Uncommon" => "#409A35", "Rare" => "#2685CF", "Epic" => "#9A45C5",
        "Legendary" => "#C57A16", "Mythic" => "#AF8713", "Exotic" => "#128F9D", _ => null
    };
}
