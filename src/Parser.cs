using System;
using System.Collections.Generic;
using System.Linq;

namespace FNReplayStats;

/// <summary>
/// Record equality compares Route by list reference, not by its points.
/// </summary>
public record Participant(
    int? Id, string AccountId, string Name, bool Bot, string Platform,
    int? Team, int? Placement, uint? Kills, string OutfitId,
    bool Owner, List<RoutePoint> Route, Position Death)
{
    // Marks server-controlled rows; NpcEvidence records why the row was classed that way.
    public bool Npc { get; set; }
    public string NpcEvidence { get; set; }
    /// <summary>
    /// Npc is checked first, so a row flagged as both Npc and Bot reports "NPC".
    /// </summary>
    public string Kind => Npc ? "NPC" : Bot ? "Bot" : "Player";

    // First grounded position after the first airborne point (or from the start of
    // the route when no point is airborne). Consumers that just want "a place for
    // this player" should use this rather than Route.First(). Null when no such
    // grounded point exists.
    [System.Text.Json.Serialization.JsonIgnore]
    public RoutePoint? Landing
    {
        get
        {
            // FindIndex gives -1 when no point is airborne, and Math.Max turns that into 0 so the
            // whole route is scanned. For [ground, air, air, ground], start is 1 and index 3 is
            // returned, which skips the ground points before the jump. Route must not be null.
            var start = Route.FindIndex(p => p.Airborne);
            return Route.Skip(Math.Max(0, start)).FirstOrDefault(p => !p.Airborne);
        }
    }
}

public record Elimination(
    int? VictimId, string Victim, int? KillerId, string Killer,
    string Cause, double Time, Position Position, bool Knocked, bool Revived)
{
    // Weapon named by the elimination, and how it was established.
    public string? WeaponId { get; init; }
    public string WeaponEvidence { get; init; }
    public double? DistanceMeters { get; set; }
    // The game's own damage cause code, when the event carried one.
    public int? CauseCode { get; init; }
    public bool EventWeaponCode { get; init; }
}

// One occupied hotbar slot, resolved to a catalog item. Count/Ammo/Slot are null
// wherever the values were not known.
public record CarriedItem(string ItemId, int? Count, int? Ammo = null, ushort? Slot = null)
{
    // The item instance backing this slot.
    public string? InstanceId { get; init; }
}
// An item instance in the local account's own inventory.
public record OwnedSprite(string InstanceId, string ItemId);
