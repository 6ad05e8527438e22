using FortniteReplayReader.Models.NetFieldExports.Weapons;
using Unreal.Core.Attributes;
using Unreal.Core.Contracts;
using Unreal.Core.Models;

namespace FNReplayStats;

// Export groups that TelemetryReplayReader aliases under the project's own names. Each holds only
// the fields the reader uses; a field whose wire name the reader gives differently is mapped to it.

/// <summary>The relic chest of an extraction site and the item deposited into it.</summary>
public sealed class SpriteExtractionChest : INetFieldExportGroup
{
    public uint? Owner { get; set; }
    public ItemDefinition? Definition { get; set; }
}

/// <summary>A Sprite's backpack, its holder and whether it reached its maximum level.</summary>
public sealed class SpriteBackpack : INetFieldExportGroup
{
    public uint? Pawn { get; set; }
    public ItemDefinition? Definition { get; set; }
    public bool? MaxLevel { get; set; }
}

/// <summary>The search state of a searchable container.</summary>
public sealed class ChestSearch : INetFieldExportGroup
{
    [NetFieldExport("bAlreadySearched")] public bool? AlreadySearched { get; set; }
    public uint? SearchingPawn { get; set; }
    public bool? Destroyed { get; set; }
    public FVector? Location { get; set; }
    public int? LootTier { get; set; }
}

/// <summary>The prize an animated treasure chest grants, and the pawn that opened it.</summary>
public sealed class TreasureChestPrize : INetFieldExportGroup
{
    public uint? OpeningPawn { get; set; }
    public bool? Success { get; set; }
    public TreasurePrizeId? PrizeId { get; set; }
}

public sealed record TreasurePrizeId(string Value);

/// <summary>Any group carrying both WeaponData and Instigator, read as a weapon.</summary>
public sealed class Weapon : BaseWeapon;
