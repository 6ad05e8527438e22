/*
 * Holds one inventory slot: its position, carried item and active flag.
 */
namespace FNReplayStats;

public sealed record InventorySlot(int Index, CarriedItem Item, bool Active);
