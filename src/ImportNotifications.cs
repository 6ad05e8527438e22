/*
 * Gathers replay imports into one Windows tray balloon. Imported queues or merges a notice for
 * each match id and restarts a three-second timer, so the alert appears only after three quiet
 * seconds. Flush then picks the latest match, builds the text, creates the tray icon on first use
 * and shows the balloon before emptying the queue. Clicks on the balloon or icon open the last
 * flushed match, and tray errors are reported through Failed.
 */
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
namespace FNReplayStats;
public sealed class ImportNotifications : IDisposable
{
    public event Action<string>? Failed;
    readonly Action<string> openMatch; readonly Icon icon; NotifyIcon? tray;
    readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(3) };
    readonly OrderedDictionary<string, Notice> pending = new(); string lastId = "";
    public ImportNotifications(Action<string> open)
    {
        openMatch = open;
        icon = new Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "App.ico"));
        timer.Tick += (_,_) => Flush();
    }
    public void Imported(Match match, bool normal = true,
        IReadOnlyList<ListEncounter>? encounters = null)
    {
        encounters ??= Array.Empty<ListEncounter>();
        // Merges with a queued notice for the same match; DistinctBy keeps the first entry per
        // list, so a list already queued keeps its earlier players.
        var encountersByList = pending.TryGetValue(match.Id, out var existing)
            ? existing.Encounters.Concat(encounters).DistinctBy(h => h.ListId).ToList()
            : encounters;
        // A repeat import moves to the end, so it is the latest one at flush.
        pending.Remove(match.Id); pending[match.Id] = new(match, normal, encountersByList);
        timer.Stop(); timer.Start(); // group a burst of imports into one alert
    }
    public void Clear()
    {
        foreach (var id in pending.Keys.ToArray())
        {
            var notice = pending[id];
            // Plain imports are dropped, but notices with list matches stay queued and are only
            // marked as not normal.
            if (notice.Encounters.Count == 0) pending.Remove(id);
            else pending[id] = notice with { Normal = false };
        }
        if (pending.Count == 0) timer.Stop();
    }
    void Flush()
    {
        timer.Stop();
        if (pending.Count == 0) return;
        var encounters = pending.Values.Where(n => n.Encounters.Count > 0).ToList();
        // A list match outranks plain imports: the last notice with encounters wins, otherwise the
        // last queued notice, which is the most recent import.
        var latest = (encounters.Count > 0 ? encounters[^1] : pending.Values.Last()).Match;
        lastId = latest.Id;
        try
        {
            tray ??= CreateTray();
        var title = encounters.Count > 0 ? "Player list match"
            : pending.Count == 1 ? "Replay imported" : $"{pending.Count} replays imported";
        var body = encounters.Count > 0
            ? string.Join("\n", encounters.SelectMany(n => n.Encounters.Select(
                h => $"{h.ListName}: {string.Join(", ", h.Players)}"))) + "\nClick to open the matching replay."
            : pending.Count == 1 ? latest.DisplayName + "\nClick to open the match."
            : "Your replay library is up to date. Click to open the latest import.";
        // Caps long text, so a 300-character body becomes its first 205 characters, an ellipsis
        // and the click line.
        if (body.Length > 240) body = body[..205] + "…\nClick to open the matching replay.";
            tray.ShowBalloonTip(6000, title, body, ToolTipIcon.Info);
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException)
        {
            Failed?.Invoke("Windows notification unavailable: " + ex.Message);
        }
        // Runs even after a failure, so a failed alert is not retried.
        pending.Clear();
    }
    NotifyIcon CreateTray()
    {
        var notify = new NotifyIcon { Icon = icon, Text = "FNReplayStats", Visible = true };
        // Reads lastId at click time, so it opens whichever match was flushed most recently.
        notify.BalloonTipClicked += (_, _) => openMatch(lastId);
        notify.MouseDoubleClick += (_, _) => openMatch(lastId);
        return notify;
    }
    public void Dispose()
    {
        timer.Stop(); pending.Clear();
        if (tray is not null) { tray.Visible = false; tray.Dispose(); }
        icon.Dispose();
    }

    private sealed record Notice(Match Match, bool Normal, IReadOnlyList<ListEncounter> Encounters);
}
