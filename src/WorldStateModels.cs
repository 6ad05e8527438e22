/*
 * Immutable records for replay world data: points and routes, storm circles, the bus flight,
 * per-player vital readings and chest events, plus a per-type chest tally.
 */
namespace FNReplayStats;

/// <summary>A world point in Unreal centimetres.</summary>
public record Position(double X, double Y, double Z);

/// <summary>Time is in replay seconds; Airborne marks skydiving or an open parachute.</summary>
public record RoutePoint(double Time, Position Position, bool Airborne);

public record Storm(Position Center, double Radius, double Start, double End);

public record BusFlight(Position Start, Position End, double StartTime, double EndTime);

/// <summary>
/// Every stat has a default of null, so a frame can be built from just Time and PlayerId.
/// </summary>
public record VitalFrame(
    double Time,
    int? PlayerId,
    double? Health = null,
    double? MaxHealth = null,
    double? Shield = null,
    double? MaxShield = null,
    double? Overshield = null,
    double? MaxOvershield = null,
    bool Reset = false);

public record ChestEvent(
    double Time,
    int? PlayerId,
    string Type,
    string Action,
    string InstanceId,
    string Evidence);

public record ChestCount(string Type, int Opened, int Destroyed)
{
    /// <summary>
    /// Computed on each read, e.g. 3 opened and 2 destroyed give 5.
    /// </summary>
    public int Total => Opened + Destroyed;
}
