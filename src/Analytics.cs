namespace FNReplayStats;

/// <summary>A leaderboard row; a " [detail]" suffix on the label is shown only in its tooltip.</summary>
public sealed record Ranking(string Label, int Count);

public static class Analytics
{
    /// <summary>A finishing elimination: neither a knock nor a revive record.</summary>
    public static bool Final(Elimination elimination) => !elimination.Knocked && !elimination.Revived;

    /// <summary>A final elimination by a human player other than the replay's owner.</summary>
    public static bool OtherHumanElimination(Match match, Elimination elimination) =>
        Final(elimination) && match.Players.FirstOrDefault(p => p.Id != null && p.Id == elimination.KillerId) is { Owner: false, Bot: false, Npc: false };

    /// <summary>A placement of zero means none was recorded.</summary>
    public static int? RosterPlacement(Participant player) => player.Placement is > 0 ? player.Placement : null;

    /// <summary>By placement (unplaced last), then team, then name.</summary>
    public static IEnumerable<Participant> RosterOrder(List<Participant> players) =>
        players.OrderBy(p => RosterPlacement(p) ?? int.MaxValue).ThenBy(p => p.Team ?? int.MaxValue).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Career leaderboards from the account's own replays, highest count first: its final
    /// eliminations by weapon, the players it eliminated most and the players who eliminated it most.
    /// </summary>
    public static Dictionary<string, List<Ranking>> Rankings(List<Match> library, string account, Func<Elimination, string> weaponName)
    {
        var own = library.Select(m => (Match: m, Self: m.Focus(account)))
            .Where(x => x.Self is { Owner: true, Id: not null }).ToList();
        var kills = own.SelectMany(x => x.Match.Eliminations.Where(e => Final(e) && e.KillerId == x.Self!.Id && e.VictimId != x.Self.Id).Select(e => (x.Match, Elimination: e))).ToList();
        var deaths = own.SelectMany(x => x.Match.Eliminations.Where(e => Final(e) && e.VictimId == x.Self!.Id && e.KillerId is not null && e.KillerId != x.Self.Id).Select(e => (x.Match, Elimination: e))).ToList();
        return new()
        {
            ["Eliminations by weapon"] = Rank(kills.Select(k => weaponName(k.Elimination))),
            ["Most eliminated"] = Rank(kills.Select(k => PlayerLabel(k.Match, k.Elimination.VictimId, k.Elimination.Victim))),
            ["Eliminated by"] = Rank(deaths.Select(d => PlayerLabel(d.Match, d.Elimination.KillerId, d.Elimination.Killer))),
        };
    }

    /// <summary>A player's name, with the account id as the detail when one is recorded.</summary>
    static string PlayerLabel(Match match, int? id, string name) =>
        match.Players.FirstOrDefault(p => p.Id != null && p.Id == id) is { } player && PlayerIdentity.Normalize(player.AccountId) is { } account
            ? $"{player.Name} [{account}]" : name;

    static List<Ranking> Rank(IEnumerable<string> labels) =>
        [.. labels.GroupBy(label => label).Select(g => new Ranking(g.Key, g.Count())).OrderByDescending(r => r.Count).ThenBy(r => r.Label, StringComparer.OrdinalIgnoreCase)];
}
