namespace FNReplayStats;

public static class AccountDetection
{
    /// <summary>The replays' owner when the library names exactly one valid account, else null.</summary>
    public static string? Infer(List<Match> matches)
    {
        var owners = matches.Select(m => PlayerIdentity.Normalize(m.Players.FirstOrDefault(p => p.Owner)?.AccountId))
            .OfType<string>().Distinct().Take(2).ToList();
        return owners.Count == 1 ? owners[0] : null;
    }
}
