/*
 * Rebuilds a player's six-slot hotbar at a replay time by merging four timestamped streams for
 * that player (inventory frames, pickup and drop transfers, sprite frames and item removals) into
 * one time-ordered sequence and replaying it onto local slot state. The account-based entry points
 * resolve the focused participant and either delegate to At or read the latest sprite frame
 * directly. The local functions inside At share its slots array, observation times,
 * removed-instance set and active-item fields, so each event sees what earlier events changed.
 * ResourceName and HotbarItem keep gold, ammunition, resource and currency ids out of the slots.
 */
using System.Text.RegularExpressions;

namespace FNReplayStats;

public static class InventoryProjection
{
    /// <summary>
    /// True only when the account resolves to a focused participant whose Id equals the selected
    /// participant's Id; a null focus or a null selection gives false.
    /// </summary>
    public static bool VisibleFor(Match match, string accountId, Participant? selected) =>
        match.Focus(accountId)?.Id is { } id && selected?.Id == id;

    public static IReadOnlyList<InventorySlot> ForAccount(Match match, string accountId, double time)
    {
        return At(match, match.Focus(accountId)?.Id, time);
    }

    /// <summary>
    /// Unlike At, this lists every sprite of the latest sprite frame at or before time, in frame
    /// order with count 1, with no slot placement or eviction.
    /// </summary>
    public static IReadOnlyList<InventorySlot> SpritesForAccount(Match match, string accountId, double time)
    {
        var player = match.Focus(accountId)?.Id;
        if (player is null)
            return [];
        var owned = match.SpriteInventory.LastOrDefault(f => f.PlayerId == player && f.Time <= time);
        // The active instance comes from the first item of the latest frame that has Evidence and
        // is not quantity-only, the same frames At reads for the held item.
        var active = match.Inventory.LastOrDefault(f => f.PlayerId == player && f.Time <= time && f.Evidence is not null && !f.QuantityOnly)?.Items.FirstOrDefault()?.InstanceId;
        return owned?.Items.Select((s, i) => new InventorySlot(i,
            new(s.ItemId, 1) { InstanceId = s.InstanceId }, s.InstanceId == active)).ToList() ?? [];
    }

    /// <summary>
    /// Example: "AthenaAmmoDataBullets_LightRounds" loses the prefix and the underscore to leave
    /// "LightRounds", and the regex splits it into "Light Rounds ammunition"; the bare prefix gives
    /// "Ammunition" and any other id gives null.
    /// </summary>
    public static string? ResourceName(string? id)
    {
        id = Catalog.Key(id);
        if (id.Equals("Athena_WadsItemData", StringComparison.OrdinalIgnoreCase)) return "Gold";
        if (id.StartsWith("AthenaAmmoDataBullets", StringComparison.OrdinalIgnoreCase))
        {
            var ammunition = id["AthenaAmmoDataBullets".Length..].Trim('_');
            return ammunition.Length == 0 ? "Ammunition" : Regex.Replace(ammunition, "([a-z])([A-Z])", "$1 $2") + " ammunition";
        }
        return null;
    }

    /// <summary>
    /// Ids with this prefix are matched by instance id, and once a player has any sprite history
    /// they are placed only from sprite frames.
    /// </summary>
    internal static bool IsEsdItem(string id) => id.StartsWith("ESD_", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The three material ids are compared exactly and case-sensitively, unlike the
    /// case-insensitive prefix and "AmmoData" checks.
    /// </summary>
    private static bool HotbarItem(string id)
    {
        id = Catalog.Key(id);
        return ResourceName(id) is null && !id.Contains("AmmoData", StringComparison.OrdinalIgnoreCase) &&
            !id.StartsWith("Resource_", StringComparison.OrdinalIgnoreCase) &&
            !id.StartsWith("Currency_", StringComparison.OrdinalIgnoreCase) &&
            id is not ("WoodItemData" or "StoneItemData" or "MetalItemData");
    }

    public static IReadOnlyList<InventorySlot> At(Match match, int? player, double time)
    {
        // observedAt holds the event time at which each slot was last placed or refreshed; Assign
        // uses it to evict the stalest slot when a sprite needs room.
        var slots = new CarriedItem?[6];
        var observedAt = new double[6]; string? active = null; string? activeInstance = null; string? droppedActive = null; double eventTime = 0;
        // Checks sprite frames at any time, not only up to time, so a player's ESD items never
        // come from transfers or plain frames once any sprite frame exists.
        var hasSpriteHistory = player.HasValue && match.SpriteInventory.Any(f => f.PlayerId == player);
        // Grows as removals arrive; later frames that report a removed instance are ignored,
        // except a quantity-only count of zero.
        var removedInstances = new HashSet<string>();
        SpriteFrame? owned = null;
        // An ItemRemoval event is authoritative after its frame.
        foreach (var e in match.Inventory.Where(f => f.PlayerId == player && player.HasValue && f.Time <= time).Select(f => (f.Time, Inventory: f, Transfer: (ItemTransfer?)null, Sprites: (SpriteFrame?)null, Removal: (ItemRemoval?)null))
            .Concat(match.ItemTransfers.Where(t => t.PlayerId == player && player.HasValue && t.Time <= time).Select(t => (t.Time, Inventory: (InventoryFrame?)null, Transfer: (ItemTransfer?)t, Sprites: (SpriteFrame?)null, Removal: (ItemRemoval?)null)))
            .Concat(match.SpriteInventory.Where(f => f.PlayerId == player && player.HasValue && f.Time <= time).Select(f => (f.Time, Inventory: (InventoryFrame?)null, Transfer: (ItemTransfer?)null, Sprites: (SpriteFrame?)f, Removal: (ItemRemoval?)null)))
            .Concat(match.ItemRemovals.Where(r => r.PlayerId == player && player.HasValue && r.Time <= time).Select(r => (r.Time, Inventory: (InventoryFrame?)null, Transfer: (ItemTransfer?)null, Sprites: (SpriteFrame?)null, Removal: (ItemRemoval?)r)))
            .OrderBy(e => e.Time))
        {
            eventTime = e.Time;
            if (e.Removal is { } removed)
            {
                removedInstances.Add(removed.InstanceId);
                for (var i = 0; i < slots.Length; i++)
                    if (slots[i]?.InstanceId == removed.InstanceId && slots[i]?.ItemId == removed.ItemId)
                        slots[i] = slots[i] is { Count: > 1 } stack ? stack with { Count = null } : null;
                if (activeInstance == removed.InstanceId) { active = null; activeInstance = null; droppedActive = null; }
                continue;
            }
            // The frame is kept in owned so a later full snapshot, which clears every slot, can
            // put the sprites back.
            if (e.Sprites is { } sprites) { owned = sprites; ProjectSprites(sprites); continue; }
            if (e.Transfer is { } x)
            {
                if (hasSpriteHistory && IsEsdItem(x.ItemId)) continue;
                var index = IndexOf(slots, x.ItemId);
                if (x.Action == "Picked up")
                {
                    // Counts merge only when both are known: 2 carried plus 3 picked up gives 5;
                    // an unknown count leaves the stack as it was.
                    if (index < 0) Assign(new(x.ItemId, x.Count), false);
                    else if (slots[index].Count is { } existing && x.Count is { } added) slots[index] = slots[index] with { Count = existing + added };
                }
                else if (x.Action == "Dropped" && index >= 0)
                {
                    // Dropping 2 of 5 leaves 3; dropping all of them or an unknown count empties
                    // the slot.
                    if (slots[index].Count is { } carried && x.Count is { } dropped && carried > dropped) slots[index] = slots[index] with { Count = carried - dropped };
                    else slots[index] = null;
                }
                continue;
            }
            if (e.Inventory is not { } f)
                continue;
            if (f.QuantityOnly)
            {
                foreach (var item in f.Items.Where(i => i.Count is not null))
                {
                    // Nonzero counts for a removed instance are skipped, but a zero still clears
                    // the slot below.
                    if (item.Count != 0 && item.InstanceId is { } resumedFrom && removedInstances.Contains(resumedFrom)) continue;
                    var index = IndexOf(slots, item.ItemId);
                    // A count for another instance of the same item id must not overwrite this
                    // slot.
                    if (index >= 0 && item.InstanceId is not null && slots[index].InstanceId is not null && slots[index].InstanceId != item.InstanceId)
                        continue;
                    if (item.Count == 0) { if (index >= 0) slots[index] = null; if (active == item.ItemId) { active = null; activeInstance = null; droppedActive = null; } }
                    else if (index >= 0) slots[index] = slots[index] with { Count = item.Count, InstanceId = item.InstanceId ?? slots[index].InstanceId };
                    else Assign(item, false);
                }
                continue;
            }
            // A frame with no Evidence is a full snapshot; Assign rejects ESD items here when
            // sprite history exists, so the last sprite frame is projected again.
            if (f.Evidence is null)
            {
                Array.Clear(slots);
                foreach (var item in f.Items) Assign(item, false);
                if (owned is not null) ProjectSprites(owned);
                continue;
            }

            // The first item is the held one; it becomes active even when it is not a hotbar item,
            // in which case no slot gets marked.
            var held = f.Items.FirstOrDefault();
            active = held?.ItemId; activeInstance = held?.InstanceId;
            if (held?.InstanceId is { } heldId && removedInstances.Contains(heldId)) { active = null; activeInstance = null; droppedActive = null; continue; }
            if (held is not null && HotbarItem(held.ItemId))
            {
                var index = IndexOfItem(held);
                if (held.Count == 0) // An explicit zero marks a dropped weapon, not an empty weapon slot.
                {
                    if (index >= 0) slots[index] = null;
                    active = null; activeInstance = null; droppedActive = null;
                    continue;
                }
                // If this item id was already held at the previous evidence frame and is now
                // missing from the slots, it is not added back.
                if (index < 0 && droppedActive != held.ItemId) index = Assign(held);
                if (index >= 0)
                {
                    // Ammo is always overwritten, while count and instance keep their old values
                    // when the frame omits them.
                    slots[index] = slots[index] with { Ammo = held.Ammo, Count = held.Count ?? slots[index].Count, InstanceId = held.InstanceId ?? slots[index].InstanceId };
                    observedAt[index] = eventTime;
                }
            }
            droppedActive = active;
        }

        // With a known instance only that exact instance is marked active; otherwise every slot
        // holding the active item id is.
        return slots.Select((item, index) => new InventorySlot(index, item,
            item is not null && (activeInstance is null ? item.ItemId == active : item.InstanceId == activeInstance))).ToList();

        // ESD slots whose instance is absent from the frame are cleared first, then each sprite is
        // assigned as owned so it may replace or evict other items.
        void ProjectSprites(SpriteFrame sprites)
        {
            for (var i = 0; i < slots.Length; i++)
                if (slots[i] is { } item && IsEsdItem(item.ItemId) && !sprites.Items.Any(s => s.InstanceId == item.InstanceId))
                    slots[i] = null;
            foreach (var item in sprites.Items)
                Assign(new(item.ItemId, 1) { InstanceId = item.InstanceId }, true);
        }

        int IndexOf(CarriedItem[] slots, string id) => Array.FindIndex(slots, item => item?.ItemId == id);
        // ESD items with an instance match their own instance or an instance-less slot of the same
        // id, so several copies of one id can fill separate slots.
        int IndexOfItem(CarriedItem item)
        {
            if (item.InstanceId is null || !IsEsdItem(item.ItemId)) return IndexOf(slots, item.ItemId);
            return Array.FindIndex(slots, s => s?.InstanceId == item.InstanceId || (s?.InstanceId is null && s?.ItemId == item.ItemId));
        }

        // Returns the slot used or -1; an item already present only gets its observation time
        // refreshed, unless it comes from a sprite frame, which replaces it.
        int Assign(CarriedItem item, bool ownedSprite = false)
        {
            if (!HotbarItem(item.ItemId) || item.Count == 0 || item.InstanceId is { } removed && removedInstances.Contains(removed))
                return -1;
            if (IsEsdItem(item.ItemId) && hasSpriteHistory && !ownedSprite) return -1;
            var reusable = IndexOfItem(item);
            if (reusable >= 0)
            {
                if (ownedSprite) slots[reusable] = item;
                observedAt[reusable] = eventTime;
                return reusable;
            }
            var free = Enumerable.Range(0, 6).FirstOrDefault(i => slots[i] is null, -1);
            if (free < 0 && ownedSprite)
            {
                // Eviction applies only to sprites on a full bar and never takes ESD, Pickaxe or
                // Harvest items; non-active slots go first, then the oldest: with times 10, 40 and
                // 25 and none active, the slot seen at 10 is replaced.
                free = Enumerable.Range(0, 6).Where(i => slots[i] is { } old && !IsEsdItem(old.ItemId) && !old.ItemId.Contains("Pickaxe", StringComparison.OrdinalIgnoreCase) && !old.ItemId.Contains("Harvest", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(i => slots[i]!.ItemId == active ? 1 : 0).ThenBy(i => observedAt[i]).FirstOrDefault(-1);
            }
            if (free >= 0) { slots[free] = item; observedAt[free] = eventTime; }
            // When every slot is protected this stays -1 and the sprite is not shown.
            return free;
        }
    }
}
