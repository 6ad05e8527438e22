/*
 * Builds chest open and destroy events from replay observations by grouping chest actors into
 * lives that share one key: a static name, a rounded location, or the actor id. Observe updates
 * per-actor state and records a search or destroy by a known pawn. ContainerLoot and
 * ActorDestroyed link loot drops to a chest life, and RecordFatalHit collects hits.
 * ResolveDestructions must run after all of these, pairing each linked destruction with a unique
 * nearby hit. Events then maps player actors to ids, drops unresolved players and sorts the events
 * by time.
 */
namespace FNReplayStats;

// The authored chest lifecycle: every finite spawn, the searching player, and only the
// destructions that actually end the world ("container broke" + "item got destroyed").
public sealed class ChestLedger
{
    /// <summary>
    /// Tolerance for treating two records as simultaneous; it also gates how old a spawned actor
    /// must be before its state counts as a live change.
    /// </summary>
    private const double SnapshotWindowSeconds = 0.1;
    private const double DestructionCloseWindowSeconds = 6.0;
    /// <summary>
    /// Compared against DistanceSquared, so the effective limit is 22500 square centimeters.
    /// </summary>
    private const double MaxHitDistanceCentimeters = 150.0;

    /// <summary>
    /// Nullable flags mean not yet observed; Key is set once the actor is bound to a chest life.
    /// </summary>
    private sealed class ActorState
    {
        public string? Name;
        public string? Type;
        public string? Key, Family;
        public Position? Location;
        public double Spawn;
        public int? LootTier;
        public bool? Searched, Destroyed;
        public uint? Pawn;
        public bool ConsumedOnChannel;
        public LootDrop? RecentLoot;
        public PendingUse? Pending;
    }

    private readonly Dictionary<uint, ActorState> actors = new();
    private readonly Dictionary<string, Cycle> cycles = new();
    /// <summary>
    /// Keyed by "key#lifeNumber", so each chest life holds one event, and a later TryAdd never
    /// replaces an earlier entry.
    /// </summary>
    private readonly Dictionary<string, (double Time, uint PlayerActor, string Type, string Event, string Evidence)> events = new();
    private readonly List<DestroyedSource> destroyedSources = new();
    private readonly List<FatalHit> fatalHits = new();

    /// <summary>
    /// One lifetime of a chest key; Number rises on each restart so events for the same chest get
    /// distinct keys.
    /// </summary>
    private sealed class Cycle
    {
        public int Number;
        public bool Used, Destroyed;
        public double UsedAt;
        public LootDrop? Loot;
    }
    private sealed record LootDrop(uint Actor, double Time, Position? Location);
    private sealed record PendingUse(int Life, double Time, bool Destroyed);
    private sealed record DestroyedSource(string Key, uint Actor, int Life, string? Type, LootDrop Loot);
    private sealed record FatalHit(uint Pawn, uint Target, double Time, Position? Location);

    private ActorState State(uint actor) =>
        actors.TryGetValue(actor, out var a) ? a : actors[actor] = new ActorState();

    /// <summary>
    /// Clears per-life state but keeps Key, Type, Family, LootTier, and the old location when the
    /// new one is null.
    /// </summary>
    public void Spawn(uint actor, double time, string? name, Position? location)
    {
        var a = State(actor);
        a.Spawn = time; a.Name = name; a.Location = location ?? a.Location;
        a.Searched = a.Destroyed = null; a.Pawn = null;
        a.ConsumedOnChannel = false;
        a.RecentLoot = null;
        a.Pending = null;
    }

    /// <summary>
    /// Example: with no _UAID_ name, family F and location (1234.6, -5.4, 100) give
    /// "location:F:1235:-5:100"; an all-zero location is treated as unknown.
    /// </summary>
    private static string Key(uint actor, ActorState s)
    {
        if (s.Name?.Contains("_UAID_", StringComparison.Ordinal) == true) return "static:" + s.Name;
        if (s.Location is { X: var x, Y: var y, Z: var z } && (x != 0 || y != 0 || z != 0))
            return FormattableString.Invariant($"location:{s.Family ?? s.Type}:{Math.Round(x)}:{Math.Round(y)}:{Math.Round(z)}");
        return "actor:" + actor; // nameless initial actor: its own per-life actor is the identity
    }

    private Cycle Life(string key) => cycles.TryGetValue(key, out var l) ? l : cycles[key] = new Cycle();

    /// <summary>
    /// Resets every actor already bound to this key, not only the caller, so stale flags from the
    /// old life cannot leak into the new one.
    /// </summary>
    private void StartLife(string key, Cycle life)
    {
        life.Number++;
        life.Used = false;
        life.Destroyed = false;
        life.Loot = null;
        foreach (var a in actors.Values.Where(a => a.Key == key))
        {
            a.Searched = false;
            a.Destroyed = false;
            a.Pawn = null;
            a.ConsumedOnChannel = false;
            a.RecentLoot = null;
            a.Pending = null;
        }
    }
    /// <summary>
    /// Example: life used at 10.0 and actor spawned at 12.0; an observation at 12.05 is still its
    /// spawn snapshot and returns false, while one at 12.2 returns true.
    /// </summary>
    private static bool CanBeFreshUse(ActorState state, Cycle life, double time) =>
        life.Used && state.Spawn > life.UsedAt && time - state.Spawn > SnapshotWindowSeconds;

    /// <summary>
    /// Fires only when a pending fresh use of the current life, a nonzero pawn and recent loot
    /// within 0.1 s of that use are all present; it then opens a new life credited to that pawn.
    /// </summary>
    private bool RecordRespawnUse(ActorState state, string key, Cycle life)
    {
        if (state.Pending is not { } pending || pending.Life != life.Number || !state.Pawn.HasValue ||
            state.Pawn.Value == 0 || state.RecentLoot is not { } recentLoot ||
            Math.Abs(recentLoot.Time - pending.Time) > SnapshotWindowSeconds)
            return false;
        var pawn = state.Pawn.Value;
        StartLife(key, life);
        state.Key = key;
        // StartLife just cleared Pawn on this actor, so the saved value is restored.
        state.Pawn = pawn;
        state.ConsumedOnChannel = true;
        state.Searched = !pending.Destroyed;
        state.Destroyed = pending.Destroyed;
        life.Used = true;
        life.UsedAt = pending.Time;
        life.Destroyed = pending.Destroyed;
        var eventKey = $"{key}#{life.Number}";
        events.Add(eventKey, (pending.Time, pawn, state.Type!, pending.Destroyed ? "Destroyed" : "Opened",
            "Recorded player and fresh chest-linked loot from a later chest incarnation"));
        return true;
    }

    public void Observe(uint actor, string type, double time, bool? searched, uint? pawn, bool? destroyed,
        Position? location = null, string? family = null, int? lootTier = null)
    {
        var state = State(actor);
        state.Family = family ?? state.Family;
        state.Location = location ?? state.Location;
        state.LootTier = lootTier ?? state.LootTier;
        // Tier 2 loot from these two families marks a rare chest even when reported as normal.
        if (type == "Normal chest" && state.LootTier == 2 &&
            state.Family is "Tiered_Chest_Athena_C" or "AlwaysSpawn_NormalChest_C")
            type = "Rare chest";
        state.Type = type;
        var key = state.Key ?? Key(actor, state);
        var life = Life(key);
        // The && binds tighter than ||: either searched went false, or destroyed went false on an
        // actor or life that was destroyed, meaning the container was reset.
        if (searched == false || destroyed == false &&
            (state.Destroyed == true || life.Destroyed))
        {
            // A new life starts only if the old one produced a use or a linked destruction;
            // otherwise only the stale loot link is dropped.
            if (life.Used || (life.Destroyed && life.Loot != null))
            {
                StartLife(key, life); state.Key = key; state.Pawn = null; state.Destroyed = false;
                state.ConsumedOnChannel = false; state.RecentLoot = null; state.Pending = null;
            }
            else life.Loot = null;
        }
        state.Searched = searched ?? state.Searched;
        state.Pawn = pawn ?? state.Pawn;
        state.Destroyed = destroyed ?? state.Destroyed;
        if (state.Destroyed == true) Life(state.Key ?? Key(actor, state)).Destroyed = true;
        // Only the first search or destroy signal per life counts; if it is a fresh use of a
        // respawned actor, it waits as Pending until matching loot arrives.
        if (!state.ConsumedOnChannel && (searched == true || destroyed == true))
        {
            state.ConsumedOnChannel = true;
            if (CanBeFreshUse(state, life, time))
                state.Pending = new PendingUse(life.Number, time, state.Destroyed == true);
        }
        if (RecordRespawnUse(state, key, life)) return;
        if (state.Pawn is not > 0 || state.Searched != true && state.Destroyed != true) return;
        state.Key ??= Key(actor, state);
        var lifeKey = state.Key!;
        var current = Life(lifeKey);
        // An exact simultaneous grant normally proves the player. These live reload
        // snapshots can arrive 30-70 ms late; its unique chest-linked loot supplies
        // the exact event edge instead of replacing the player's Channel A proof.
        string sourceNote = "Recorded searching-player reference and container state";
        // Example: linked loot at 50.00 from another actor, this actor spawned at 50.04 and
        // observed at 50.09; the event is timed at 50.00.
        if (state.Destroyed != true && current.Loot is { } linkedLoot && linkedLoot.Actor != actor &&
            linkedLoot.Time < state.Spawn && time - state.Spawn <= SnapshotWindowSeconds)
        {
            time = linkedLoot.Time;
            sourceNote = "Recorded searching player on reload, timed by loot linked to the same chest";
        }
        var eventKey = $"{state.Key}#{current.Number}";
        // Used and UsedAt change only when this is the first event for the life.
        if (events.TryAdd(eventKey,
                (time, state.Pawn.Value, type, state.Destroyed == true ? "Destroyed" : "Opened", sourceNote)))
        {
            current.Used = true; current.UsedAt = time;
        }
    }

    public void ContainerLoot(uint owner, double time, Position? location)
    {
        if (!actors.TryGetValue(owner, out var state) || state.Type is null) return;
        // Drops within 0.1 s of spawn are snapshot replays, not new loot.
        if (time - state.Spawn <= SnapshotWindowSeconds) return;
        var key = state.Key ?? Key(owner, state);
        var life = Life(key);
        var drop = new LootDrop(owner, time, location);
        // After a use, loot only matters as the pairing half of a respawned actor's pending use.
        if (life.Used)
        {
            if (!CanBeFreshUse(state, life, time)) return;
            state.RecentLoot = drop;
            RecordRespawnUse(state, key, life);
            return;
        }
        if (state.Type is not ("Normal chest" or "Rare chest")) return;
        // A drop with this actor in its real Name was attached directly to the chest, not other rubble.
        if (state.Name?.Contains("_UAID_", StringComparison.Ordinal) == true)
            life.Loot ??= drop;
    }

    public void ActorDestroyed(uint actor, double time)
    {
        if (!actors.TryGetValue(actor, out var state) || state.Type is not ("Normal chest" or "Rare chest")) return;
        var key = state.Key ?? Key(actor, state);
        if (!cycles.TryGetValue(key, out var life)) return;
        // A respawned actor destroyed within 6 s of its own recent loot starts a new life with
        // that loot as its link.
        if (CanBeFreshUse(state, life, time) && (!state.ConsumedOnChannel || state.Pending is { Destroyed: true }) &&
            state.RecentLoot is { } recentLoot && time - recentLoot.Time <= DestructionCloseWindowSeconds)
        {
            StartLife(key, life);
            life.Loot = recentLoot;
        }
        // Needs an unused life whose linked loot came from this same actor within 6 s before the
        // destruction.
        if (life.Used || life.Loot is not { } loot || loot.Actor != actor ||
            time - loot.Time > DestructionCloseWindowSeconds) return;
        life.Destroyed = true;
        destroyedSources.Add(new DestroyedSource(key, actor, life.Number, state.Type, loot));
    }

    public void RecordFatalHit(uint pawn, uint target, double time, Position? location)
    {
        // Zero ids are ignored.
        if (pawn > 0 && target > 0) fatalHits.Add(new FatalHit(pawn, target, time, location));
    }

    // The authored loot/destroy channel finishes with the final hit. Accept only the
    // unique aggregate within the measured geometry; ordinary environmental shattering
    // near a player therefore stays unresolved instead of becoming fabricated credit.
    public void ResolveDestructions()
    {
        var matches = new List<(DestroyedSource Source, FatalHit Hit)>();
        foreach (var source in destroyedSources)
        {
            // A hit counts if it lands within 0.1 s of the loot, on the chest or a _Crate_-named
            // actor, and within 150 cm; Take(2) is enough to test uniqueness.
            var nearby = fatalHits.Where(hit => Math.Abs(hit.Time - source.Loot.Time) <= SnapshotWindowSeconds &&
                (hit.Target == source.Actor || actors.GetValueOrDefault(hit.Target)?.Name?.Contains("_Crate_", StringComparison.OrdinalIgnoreCase) == true) &&
                DistanceSquared(hit.Location, source.Loot.Location) <= MaxHitDistanceCentimeters * MaxHitDistanceCentimeters)
                .Distinct().Take(2).ToList();
            if (nearby.Count == 1) matches.Add((source, nearby[0]));
        }
        // A hit claimed by more than one destruction credits none of them.
        foreach (var match in matches.GroupBy(match => match.Hit).Where(group => group.Count() == 1).Select(group => group.Single()))
        {
            var source = match.Source; var hit = match.Hit;
            // TryAdd leaves any event already recorded for this life unchanged.
            events.TryAdd($"{source.Key}#{source.Life}",
                (source.Loot.Time, hit.Pawn, source.Type!, "Destroyed", "Chest-linked loot beside a fatal hit, followed by a destroyed chest channel"));
        }
    }
    // A hit or loot without a location is never within the measured geometry.
    private static double DistanceSquared(Position? a, Position? b) => a is null || b is null ? double.PositiveInfinity :
        (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z);

    public List<ChestEvent> Events(Func<uint, int?> playerFor) =>
        events.Select(p => new ChestEvent(p.Value.Time, playerFor(p.Value.PlayerActor), p.Value.Type, p.Value.Event, p.Key, p.Value.Evidence))
              .Where(e => e.PlayerId != null)
              .OrderBy(e => e.Time)
              .ToList();
}
