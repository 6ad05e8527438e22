namespace FNReplayStats;

/// <summary>
/// A treasure-hunt reward. Id is the prize id a replay records; Artwork names a bundled image under
/// Assets/Rewards, and ItemId a weapon-catalog item whose image stands in for it.
/// </summary>
public sealed record TreasureReward(string Id, string Name, string Kind, string Group, string? Artwork = null, string? ItemId = null);

public static class TreasureRewards
{
    const string Other = "Other recorded rewards";

    public static IReadOnlyList<TreasureReward> Catalog { get; } =
    [
        new("TreasurePrize_Outfit_LilUziCrew", "Lil’ Uzi Crew", "Outfit", "Treasure Hunt outfits"),
        new("TreasurePrize_Outfit_DeckhandDelia", "Deckhand Delia", "Outfit", "Treasure Hunt outfits"),
        new("TreasurePrize_BackBling_LootSatchel", "Loot Satchel", "Back bling", "Treasure Hunt cosmetics"),
        new("TreasurePrize_Pickaxe_GoldDigger", "Gold Digger", "Pickaxe", "Treasure Hunt cosmetics"),
        new("TreasurePrize_JamTrack_SeaShanty", "Sea Shanty Remix", "Jam track", "Treasure Hunt cosmetics"),
        new("TreasurePrize_LoadingScreen_MapRoom", "The Map Room", "Loading screen", "Treasure Hunt cosmetics"),
        new("TreasurePrize_Vehicle_Driftwood", "Driftwood Wheels", "Vehicle reward", "Treasure Hunt cosmetics"),
        new("TreasurePrize_Gizmo_RelicExtractor", "Relic Extractor", "Gizmo", "Gizmos", ItemId: "WID_RelicExtractor_Consumable")
    ];

    /// <summary>An id outside the catalog gives a reward named by its id.</summary>
    public static TreasureReward Find(string? id) =>
        Catalog.FirstOrDefault(r => r.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
        ?? new TreasureReward(id ?? "", id ?? "", "", Other);

    /// <summary>The rewards of the prize ids the replay recorded, each once.</summary>
    public static IEnumerable<TreasureReward> ReplayBadges(Match match) =>
        match.TreasurePrizeIds.Distinct(StringComparer.OrdinalIgnoreCase).Select(Find);
}
