// Stand-in for the replay library's export groups: the members the project reads, each class read
// for the group path named on it (see ../../README.md).
using Unreal.Core.Attributes;
using Unreal.Core.Contracts;
using Unreal.Core.Models;

namespace FortniteReplayReader.Models.NetFieldExports
{
    [NetFieldExportGroup("/Game/Athena/PlayerPawn_Athena.PlayerPawn_Athena_C")]
    public class PlayerPawn : INetFieldExportGroup
    {
        public uint? PlayerState { get; set; }
        public int[]? AssetIndices { get; set; }
        public PlayerPawn?[]? PrimaryAssets { get; set; }
        public string? PrimaryAssetName { get; set; }
        public string? PrimaryAssetType { get; set; }
        public uint? CurrentWeapon { get; set; }
    }

    [NetFieldExportGroup("/Script/FortniteGame.FortPlayerStateAthena")]
    public sealed class FortPlayerState : INetFieldExportGroup
    {
        public float? CurrentHealth { get; set; }
        public float? MaxHealth { get; set; }
        public float? CurrentShield { get; set; }
        public float? MaxShield { get; set; }
        public float? CurrentOvershield { get; set; }
        public float? MaxOvershield { get; set; }
        public float? SimulatedAttributeValue { get; set; }
        public string? SimulatedAttributeName { get; set; }
        public uint? PlayerId { get; set; }
        public int? PlayerID { get; set; }
        public ItemDefinition? CachedLoadoutCharacterUngated { get; set; }
    }

    [NetFieldExportGroup("/Script/FortniteGame.FortRegenHealthSet")]
    public sealed class HealthSet : INetFieldExportGroup
    {
        public float? HealthCurrentValue { get; set; }
        public float? HealthMaximum { get; set; }
        public float? HealthClampMaximum { get; set; }
        public float? ShieldCurrentValue { get; set; }
        public float? ShieldMaximum { get; set; }
        public float? ShieldClampMaximum { get; set; }
        public float? OvershieldCurrentValue { get; set; }
        public float? OvershieldMaximum { get; set; }
        public float? OvershieldClampMaximum { get; set; }
    }

    [NetFieldExportGroup("/Game/Athena/Athena_GameState.Athena_GameState_C")]
    public sealed class GameState : INetFieldExportGroup
    {
        public NetworkGUID? WinningPlayerState { get; set; }
        public uint? WinningTeam { get; set; }
        public NetworkGUID? RecorderPlayerState { get; set; }
        public double? ReplicatedWorldTimeSecondsDouble { get; set; }
        public float? ReplicatedWorldTimeSeconds { get; set; }
        public ItemDefinition[]? TrackedCosmetics { get; set; }
        public ItemDefinition[]? Mappings { get; set; }
        public FVector? FlightStartLocation { get; set; }
        public FRotator? FlightStartRotation { get; set; }
        public float? FlightSpeed { get; set; }
        public float? TimeTillFlightEnd { get; set; }
        public float? AircraftStartTime { get; set; }
    }

    [NetFieldExportGroup("/Game/Athena/Aircraft/AthenaAircraft.AthenaAircraft_C")]
    public sealed class Aircraft : INetFieldExportGroup
    {
        public FVector? FlightStartLocation { get; set; }
        public FRotator? FlightStartRotation { get; set; }
        public float? FlightSpeed { get; set; }
        public float? TimeTillFlightEnd { get; set; }
        public float? ReplicatedFlightTimestamp { get; set; }
    }

    [NetFieldExportGroup("/Script/FortniteGame.FortInventory")]
    public sealed class FortInventory : INetFieldExportGroup
    {
        public uint? ReplayPawn { get; set; }
        public uint? Owner { get; set; }
        public ItemDefinition? ItemDefinition { get; set; }
        public int? Count { get; set; }
        public int? LoadedAmmo { get; set; }
        public ushort? OrderIndex { get; set; }
    }

    [NetFieldExportGroup("/Script/FortniteGame.FortPickupAthena")]
    public sealed class FortPickup : INetFieldExportGroup
    {
        public bool? bTossedFromContainer { get; set; }
        public uint? Owner { get; set; }
        public ItemDefinition? ItemDefinition { get; set; }
        public int? Count { get; set; }
        public uint? PickupTarget { get; set; }
        public uint? PawnWhoDroppedPickup { get; set; }
        public bool? bPickedUp { get; set; }
    }

    [NetFieldExportGroup("/Script/FortniteGame.FortCosmeticLoadout")]
    public sealed class CosmeticLoadout : INetFieldExportGroup { public CosmeticSlot?[]? Slots { get; set; } }
    public sealed class CosmeticSlot { public string? AssetName { get; set; } }

    [NetFieldExportGroup("/Script/FortniteGame.FortVictoryCrowns")]
    public sealed class VictoryCrowns : INetFieldExportGroup { public bool? HasWonRoyalRoyale { get; set; } }

    [NetFieldExportGroup("/Script/FortniteGame.ExtractableItemData")]
    public sealed class ExtractableItemData : INetFieldExportGroup { public ItemDefinition? ItemDefinition { get; set; } }

    [NetFieldExportGroup("/Script/FortniteGame.FortInventoryReplicator")]
    public sealed class InventoryReplicator : INetFieldExportGroup
    {
        public uint? Owner { get; set; }
        public uint? RootInventory { get; set; }
    }
}

namespace FortniteReplayReader.Models.NetFieldExports.AI
{
    [NetFieldExportGroup("/Game/Athena/AI/MANG/BP_MangPlayerPawn.BP_MangPlayerPawn_C")]
    public sealed class MangPlayerPawn : PlayerPawn { }
}

namespace FortniteReplayReader.Models.NetFieldExports.RPC
{
    [NetFieldExportGroup("/Script/FortniteGame.FortPawn:NetMulticast_BatchedDamageCues")]
    public sealed class BatchedDamageCues : INetFieldExportGroup
    {
        public bool? bIsFatal { get; set; }
        public uint? HitActor { get; set; }
        public uint? SourceWeapon { get; set; }
        public FVector? Location { get; set; }
        public bool? NonPlayerbIsFatal { get; set; }
        public uint? NonPlayerHitActor { get; set; }
        public FVector? NonPlayerLocation { get; set; }
    }

    [NetFieldExportGroup("/Script/GameplayAbilities.AbilitySystemComponent:NetMulticast_InvokeGameplayCueAdded")]
    public sealed class GameplayCue : INetFieldExportGroup { public GameplayTag? GameplayCueTag { get; set; } }
    public sealed class GameplayTag { public string? TagName { get; set; } }
}

namespace FortniteReplayReader.Models.NetFieldExports.Weapons
{
    [NetFieldExportGroup("/Script/FortniteGame.FortWeapon")]
    public class BaseWeapon : INetFieldExportGroup
    {
        public ItemDefinition? WeaponData { get; set; }
        public NetworkGUID? Owner { get; set; }
        public uint? Instigator { get; set; }
        public int? AmmoCount { get; set; }
        public int? ItemCount { get; set; }
        public bool? bIsEquippingWeapon { get; set; }
    }
}
