/*
 * Immutable records holding timed, optionally player-tagged item, inventory, removal, transfer and
 * stat snapshots for JSON serialization; a false ViaVictoryRoyale is left out of the output.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FNReplayStats{public record ExtractedSprite(string ItemId, bool Mastered){[JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingDefault)]
public bool ViaVictoryRoyale{get;init;}}

public record SpriteFrame(double Time, int? PlayerId, List<OwnedSprite> Items);

/// <summary>
/// Evidence and QuantityOnly are not constructor parameters and are set only by object initializer.
/// </summary>
public record InventoryFrame(double Time, int? PlayerId, List<CarriedItem> Items){public string Evidence{get;init;}public bool QuantityOnly{get;init;}}

public record ItemRemoval(double Time, int? PlayerId, string ItemId, string InstanceId, string Evidence);

public record ItemTransfer(double Time, int? PlayerId, string ItemId, string Action, int? Count);

/// <summary>
/// TraveledMeters divides Traveled by 100, so 2500 gives 25.0, and is left out of JSON.
/// </summary>
public record PersonalStats(uint Assists,uint Revives,uint WeaponDamage,uint OtherDamage,uint StructureDamage,uint MaterialsGathered,
uint MaterialsUsed,uint Traveled){[JsonIgnore]
public double TraveledMeters=>Traveled/100.0;}}
