namespace FNReplayStats;

public static class VitalProjection
{
    /// <summary>
    /// A player's vitals at a replay time: each reading carries forward from the last frame that
    /// held it, a Reset frame (a new pawn) starts over, and Time is that of the last frame used.
    /// </summary>
    public static VitalFrame At(Match match, int? playerId, double time)
    {
        var state = new VitalFrame(0, playerId);
        foreach (var frame in match.Vitals.Where(f => playerId != null && f.PlayerId == playerId && f.Time <= time).OrderBy(f => f.Time))
            state = frame.Reset ? new VitalFrame(frame.Time, playerId) : new VitalFrame(frame.Time, playerId,
                frame.Health ?? state.Health, frame.MaxHealth ?? state.MaxHealth, frame.Shield ?? state.Shield,
                frame.MaxShield ?? state.MaxShield, frame.Overshield ?? state.Overshield, frame.MaxOvershield ?? state.MaxOvershield);
        return state;
    }
}
