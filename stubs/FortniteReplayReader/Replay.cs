// Stand-in for the replay library's decoded replay model: plain property bags, read from the
// stand-in replay format (see ../../README.md).
using Unreal.Core.Models;

namespace FortniteReplayReader.Models;

public sealed class FortniteReplay
{
    public ReplayHeader Header { get; set; } = new();
    public ReplayInfo Info { get; set; } = new();
    public GameData GameData { get; set; } = new();
    public TeamStats? TeamStats { get; set; }
    public Stats? Stats { get; set; }
    public List<PlayerData> PlayerData { get; set; } = [];
    public List<KillFeedEntry> KillFeed { get; set; } = [];
    public List<PlayerElimination> Eliminations { get; set; } = [];
    public MapData MapData { get; set; } = new();
}

public sealed class ReplayHeader { public string? Branch { get; set; } public string? Guid { get; set; } }

public sealed class ReplayInfo
{
    public bool IsLive { get; set; }
    public bool IsEncrypted { get; set; }
    public ReadOnlyMemory<byte> EncryptionKey { get; set; }
    public DateTime Timestamp { get; set; }
    public uint LengthInMs { get; set; }
}

public sealed class GameData
{
    public string? GameSessionId { get; set; }
    public DateTime? UtcTimeStartedMatch { get; set; }
    public string? CurrentPlaylist { get; set; }
}

public sealed class TeamStats { public uint Position { get; set; } }

public sealed class Stats
{
    public uint Eliminations { get; set; }
    public uint DamageToPlayers { get; set; }
    public uint DamageTaken { get; set; }
    public float Accuracy { get; set; }
    public uint Assists { get; set; }
    public uint Revives { get; set; }
    public uint WeaponDamage { get; set; }
    public uint OtherDamage { get; set; }
    public uint DamageToStructures { get; set; }
    public uint MaterialsGathered { get; set; }
    public uint MaterialsUsed { get; set; }
    public uint TotalTraveled { get; set; }
}

public sealed class PlayerData
{
    public int? Id { get; set; }
    public string? PlayerId { get; set; }
    public string? PlayerName { get; set; }
    public string? PlayerNameCustomOverride { get; set; }
    public string? StreamerModeName { get; set; }
    public bool IsBot { get; set; }
    public string? Platform { get; set; }
    public int? TeamIndex { get; set; }
    public int? Placement { get; set; }
    public uint? Kills { get; set; }
    public Cosmetics? Cosmetics { get; set; }
    public bool IsReplayOwner { get; set; }
    public List<PlayerMovement> Locations { get; set; } = [];
    public FVector? DeathLocation { get; set; }
}

public sealed class Cosmetics { public string? Character { get; set; } }

public sealed class PlayerMovement
{
    public FRepMovement? ReplicatedMovement { get; set; }
    public double? ReplicatedWorldTimeSecondsDouble { get; set; }
    public float? ReplicatedWorldTimeSeconds { get; set; }
    public bool? bIsSkydiving { get; set; }
    public bool? bIsParachuteOpen { get; set; }
}

public struct FRepMovement { public FVector? Location { get; set; } }

public sealed class KillFeedEntry
{
    public int? PlayerId { get; set; }
    public string? PlayerName { get; set; }
    public int? FinisherOrDowner { get; set; }
    public string? FinisherOrDownerName { get; set; }
    public string[]? DeathTags { get; set; }
    public int? DeathCause { get; set; }
    public double? ReplicatedWorldTimeSecondsDouble { get; set; }
    public float? ReplicatedWorldTimeSeconds { get; set; }
    public FVector? DeathLocation { get; set; }
    public bool IsDowned { get; set; }
    public bool IsRevived { get; set; }
    public float? Distance { get; set; }
}

public sealed class PlayerElimination
{
    public string? Eliminated { get; set; }
    public string? Eliminator { get; set; }
    public bool Knocked { get; set; }
    public EventInfo Info { get; set; } = new();
    public int GunType { get; set; }
    public EliminationInfo EliminatedInfo { get; set; } = new();
}

public sealed class EventInfo { public uint StartTime { get; set; } }
public sealed class EliminationInfo { public FVector? Location { get; set; } }

public sealed class MapData
{
    public List<SafeZone> SafeZones { get; set; } = [];
    public List<BattleBus>? BattleBusFlightPaths { get; set; }
}

public sealed class SafeZone
{
    public FVector? NextCenter { get; set; }
    public float NextRadius { get; set; }
    public float StartShrinkTime { get; set; }
    public float FinishShrinkTime { get; set; }
}

public sealed class BattleBus
{
    public FVector? FlightStartLocation { get; set; }
    public FRotator? FlightStartRotation { get; set; }
    public float FlightSpeed { get; set; }
    public float TimeTillFlightEnd { get; set; }
    public float ReplicatedFlightTimestamp { get; set; }
}
