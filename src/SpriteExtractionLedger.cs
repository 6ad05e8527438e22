using System;
using System.Collections.Generic;
using System.Linq;

namespace FNReplayStats;

/// <summary>
/// Tracks Sky Stations as the game sees them: measured chest withdrawals,
/// downgraded copies occupying a slot, deliberate completion of the station's
/// portable Sprite-Wall generator, and the Victory Royale bank.
/// </summary>
internal sealed class SpriteExtractionLedger
{
    private readonly Dictionary<uint, Deposit> deposits = new();
    private readonly Dictionary<uint, List<Backpack>> backpacks = new();
    private readonly List<(double Time, uint Pawn)> cues = new();
    // Held-item weapon-state transition for a chest opening; corroborates a
    // direct component without inferring attribution from proximity.
    private readonly HashSet<(double Time, uint Pawn)> heldStarts = new();
    private readonly List<(double Time, uint Pawn, string Family)> selfExtractionCues = new();
    private readonly Dictionary<uint, double> destroyedBackpacks = new();
    private readonly HashSet<double> portableChannelStarts = new();
    private readonly HashSet<double> portableCooldowns = new();

    public void ObserveDeposit(uint actor, double time, uint? chest, string? item)
    {
        if ((chest is null || chest.Value == 0) && item is null) return;
        var current = deposits.GetValueOrDefault(actor);
        // Keeps the first time at which an item was known. Chest and item keep their last
        // non-empty values.
        deposits[actor] = new(current?.Item is null ? time : current.Time, chest is > 0 ? chest.Value : current?.Chest ?? 0, item ?? current?.Item);
    }

    public void ObserveBackpack(uint actor, double time, uint? pawn, string? item, bool? maxLevel)
    {
        if (pawn is null && item is null && maxLevel is null) return;
        if (!backpacks.TryGetValue(actor, out var states)) backpacks[actor] = states = [];
        var last = states.LastOrDefault();
        // Max level carries over only while the item stays the same. A different item resets it to
        // unknown unless this update supplies it.
        var next = new Backpack(time, pawn ?? last?.Pawn ?? 0, item ?? last?.Item, maxLevel ?? (item is not null && !SameItem(item, last?.Item) ? null : last?.MaxLevel));
        // States are compared ignoring Time, so repeats add nothing and each entry marks a real
        // change.
        if (last is null || next with { Time = last.Time } != last) states.Add(next);
    }

    public void ObserveCue(double time, uint pawn) => cues.Add((time, pawn));
    public void ObserveHeldStart(double time, uint pawn) => heldStarts.Add((time, pawn));
    public void ObserveSelfExtractionCue(double time, uint pawn, string family) => selfExtractionCues.Add((time, pawn, family));
    /// <summary>
    /// Only actors already seen by ObserveBackpack are recorded, and only their first close counts.
    /// Later passes index backpacks by these keys and read [0], which relies on this, since a key
    /// only exists once a state has been added.
    /// </summary>
    public bool ObserveBackpackDestroyed(uint actor, double time) => backpacks.ContainsKey(actor) && destroyedBackpacks.TryAdd(actor, time);
    public void ObservePortableChannel(double time) => portableChannelStarts.Add(time);
    public void ObservePortableCooldown(double time) => portableCooldowns.Add(time);

    /// <summary>
    /// Produces chronological per-match resources. Deposits and backpack
    /// lifetimes remain global so cues of different durations and holder
    /// migration corroborate the correct capability without leaking pawns.
    /// </summary>
    public List<ExtractedSprite> ForPlayer(
        int playerId,
        Func<uint, int?> playerFor,
        Func<uint, string, double, int> heldCount,
        Func<uint, double, string?> equippedItem,
        Func<uint, double, bool> hasPortableExtractor,
        Func<uint, double, bool> completedPortableExtraction,
        double? victoryTime)
    {
        // A chest opens before its replicated component changes holders.
        var direct = deposits.Values.Where(d => d.Chest > 0 && (d.Item?.StartsWith("ESD_", StringComparison.OrdinalIgnoreCase) ?? false))
            .OrderBy(d => d.Time).Select(d => (Deposit: d, Pawns: CuePawns(d.Time, 0.22, 0.38))).ToArray();
        var reactions = new List<(double Time, ExtractedSprite Sprite)>();
        var recordedBackpacks = new HashSet<uint>();
        var usedHeldStarts = new HashSet<(double, uint)>();
        foreach (var (deposit, directPawns) in direct)
        {
            var item = deposit.Item!;
            var pawns = directPawns;
            // Consecutive lids are too close for a backpack's 0.12s tick to
            // separate them; the held state is not. One opening changes one
            // pawn's held weapon once, so no second opening can owe the same
            // transition.
            var held = heldStarts.Where(c => deposit.Time - c.Time is >= 0.4 and <= 1.2
                && !usedHeldStarts.Contains(c) && SameItem(item, equippedItem(c.Pawn, c.Time))
                && (pawns.Length == 0 || pawns.Contains(c.Pawn))).OrderByDescending(c => c.Time).ToArray();
            // Attribution counts only when every matching held start belongs to one pawn, which
            // then stands alone among the cued pawns. The latest start is consumed so no other
            // opening can claim it.
            if (held.Length > 0 && held.All(c => c.Pawn == held[0].Pawn))
            {
                usedHeldStarts.Add(held[0]);
                pawns = [held[0].Pawn];
            }
            // Fallback: pawns cued for any withdrawal from the same chest within 1.2s that hold
            // this item at this deposit's time.
            if (pawns.Length == 0) pawns = [.. direct.Where(a => a.Deposit.Chest == deposit.Chest && Math.Abs(a.Deposit.Time - deposit.Time) <= 1.2)
                .SelectMany(a => a.Pawns).Distinct().Where(pawn => heldCount(pawn, item, deposit.Time) > 0)];
            // Skipped unless exactly one pawn remains.
            if (pawns.Length != 1 || playerFor(pawns[0]) != playerId) continue;
            var pawn = pawns[0];
            var candidates = backpacks.Select(pair => (Key: pair.Key, Backpack: pair.Value.LastOrDefault(b => b.Time <= deposit.Time)))
                .Where(b => b.Backpack?.Pawn == pawn && SameItem(item, b.Backpack.Item))
                .ToArray();
            // Closes from 0.38s before to 0.12s after the deposit count as the withdrawn copy.
            var downgraded = candidates
                .Where(b => destroyedBackpacks.TryGetValue(b.Key, out var closed) && deposit.Time - closed is >= -0.12 and <= 0.38)
                .ToArray();
            // A previously maxed permanent component observed while still alive
            // cannot become a regular copy: uniqueness makes that transition
            // impossible. A repeated corroborating transition remains regular.
            bool maxLevel = downgraded.Length == 1 ? downgraded[0].Backpack!.MaxLevel == true
                : downgraded.Length == 0 && candidates.Length == 1
                && candidates[0].Backpack!.MaxLevel == true
                && heldCount(pawn, item, deposit.Time) <= 1;
            if (downgraded.Length == 1) recordedBackpacks.Add(downgraded[0].Key);
            reactions.Add((deposit.Time, new(item, maxLevel)));
        }
        // A self-extraction cue records the one maxed component of its family
        // that closed with it, unless a deposit already reported that item.
        foreach (var (time, pawn, family) in selfExtractionCues.Where(c => playerFor(c.Pawn) == playerId))
        {
            // For example, a maxed state set at 10.0 still counts for a StarLight cue at 13.2, but
            // not for another family's cue then.
            var maxLevelWindow = SameItem(family, "ESD_StarLightSprite") ? 3.25 : 2.25;
            var downgraded = backpacks.Select(pair => (Key: pair.Key, Backpack: pair.Value.LastOrDefault(b => b.Time <= time)))
                .Where(b => b.Backpack?.MaxLevel == true && b.Backpack.Item is { } i && b.Backpack.Pawn == pawn && InFamily(i, family)
                && time - b.Backpack.Time <= maxLevelWindow
                && destroyedBackpacks.TryGetValue(b.Key, out var closed) && Math.Abs(closed - time) <= 0.12)
                .Take(2).ToArray();
            // The backpack is marked recorded before the duplicate check, so later passes skip it
            // even when a deposit already reported the item.
            if (downgraded.Length == 1 && recordedBackpacks.Add(downgraded[0].Key)
                && !reactions.Any(r => Math.Abs(r.Time - time) <= 0.12 && SameItem(downgraded[0].Backpack!.Item!, r.Sprite.ItemId)))
                reactions.Add((time, new(downgraded[0].Backpack!.Item!, true)));
        }
        foreach (var cooldown in portableCooldowns.Order())
        {
            // The channel must start 4.75 to 5.25s before the cooldown. No match or several
            // matches leave the cooldown unattributed.
            var channel = portableChannelStarts.Where(start => cooldown - start is >= 4.75 and <= 5.25).ToArray();
            if (channel.Length != 1) continue;
            // Take(2) is only enough to tell one close from several. Ambiguous cooldowns are
            // dropped.
            var pairs = destroyedBackpacks.Where(pair => Math.Abs(pair.Value - cooldown) <= 0.12)
                .Select(pair => (Key: pair.Key, Backpack: backpacks[pair.Key].LastOrDefault(b => b.Time <= pair.Value)))
                .Where(b => b.Backpack?.Item is { } i && i.StartsWith("ESD_", StringComparison.OrdinalIgnoreCase)
                && b.Backpack.Pawn > 0
                && hasPortableExtractor(b.Backpack.Pawn, channel[0]) && hasPortableExtractor(b.Backpack.Pawn, cooldown))
                .Take(2).ToArray();
            if (pairs.Length == 1 && playerFor(pairs[0].Backpack!.Pawn) == playerId
                && recordedBackpacks.Add(pairs[0].Key))
                reactions.Add((cooldown, new(pairs[0].Backpack!.Item!, pairs[0].Backpack!.MaxLevel == true)));
        }
        if (victoryTime is { } wonAt)
        {
            foreach (var pair in destroyedBackpacks.Where(pair => Math.Abs(pair.Value - wonAt) <= 0.12))
            {
                // Uses the last state at or before both the close and the win.
                var last = backpacks[pair.Key].LastOrDefault(b => b.Time <= Math.Min(pair.Value, wonAt));
                if (last?.Item is { } item && item.StartsWith("ESD_", StringComparison.OrdinalIgnoreCase)
                    && playerFor(last.Pawn) == playerId && recordedBackpacks.Add(pair.Key))
                    reactions.Add((wonAt, new(item, last.MaxLevel == true) { ViaVictoryRoyale = true }));
            }
            // A backpack created after the win, closed within 0.12s of creation and no more than
            // 10s after the win, and already maxed. It is kept only when exactly one qualifies.
            var victoryTransfers = destroyedBackpacks.Where(pair => !recordedBackpacks.Contains(pair.Key)
                && pair.Value - wonAt is > 0.12 and <= 10.0).Select(pair => (pair.Key, Closed: pair.Value,
                    First: backpacks[pair.Key][0], Last: backpacks[pair.Key].LastOrDefault(b => b.Time <= pair.Value)))
                .Where(b => b.First.Time > wonAt && b.Last is { Pawn: > 0, Item: { } item, MaxLevel: true }
                    && b.Closed - b.First.Time <= 0.12 && item.StartsWith("ESD_", StringComparison.OrdinalIgnoreCase)
                    && playerFor(b.Last.Pawn) == playerId)
                .Take(2).ToArray();
            if (victoryTransfers.Length == 1)
            {
                var transfer = victoryTransfers[0];
                recordedBackpacks.Add(transfer.Key);
                reactions.Add((transfer.Closed, new(transfer.Last!.Item!, true) { ViaVictoryRoyale = true }));
            }
        }

        // An otherwise unattributed close bound to a pawn that completed a
        // portable extraction counts only when no other close of that pawn
        // lies within a tick of it.
        foreach (var group in destroyedBackpacks.Where(pair => !recordedBackpacks.Contains(pair.Key))
            .Select(pair => (Closed: pair.Value, Last: backpacks[pair.Key].LastOrDefault(b => b.Time <= pair.Value)))
            .Where(b => b.Last?.Item is { } item && item.StartsWith("ESD_", StringComparison.OrdinalIgnoreCase)
                && playerFor(b.Last.Pawn) == playerId && completedPortableExtraction(b.Last.Pawn, b.Closed))
            .GroupBy(b => b.Last!.Pawn))
        {
            var closes = group.OrderBy(b => b.Closed).ToArray();
            for (var i = 0; i < closes.Length; i++)
            {
                var crossing = closes[i];
                // Closes within 0.12s of a neighbour on either side are dropped. For closes at
                // 5.00, 5.10 and 7.00, only 7.00 counts.
                if (i > 0 && crossing.Closed - closes[i - 1].Closed <= 0.12) continue;
                if (i + 1 < closes.Length && closes[i + 1].Closed - crossing.Closed <= 0.12) continue;
                reactions.Add((crossing.Closed, new(crossing.Last!.Item!, crossing.Last.MaxLevel == true)));
            }
        }
        // OrderBy is stable, so reactions at equal times keep the order of the passes above.
        return [.. reactions.OrderBy(r => r.Time).Select(r => r.Sprite)];
    }

    /// <summary>
    /// Cues must precede the time by the given delays. For a deposit at 10.0 with 0.22 and 0.38,
    /// cues from 9.62 to 9.78 match.
    /// </summary>
    private uint[] CuePawns(double time, double earliestDelay, double latestDelay) =>
        [.. cues.Where(c => time - c.Time >= earliestDelay && time - c.Time <= latestDelay).Select(c => c.Pawn).Distinct()];
    /// <summary>
    /// A null other never matches a non-null item.
    /// </summary>
    private static bool SameItem(string item, string? other) => string.Equals(item, other, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// For example, family "X" matches "X" and "X_Variant_2", but not "X2".
    /// </summary>
    private static bool InFamily(string item, string family) => SameItem(item, family)
        || item.StartsWith(family + "_Variant_", StringComparison.OrdinalIgnoreCase);

    private sealed record Deposit(double Time, uint Chest, string? Item);
    private sealed record Backpack(double Time, uint Pawn, string? Item, bool? MaxLevel);
}
