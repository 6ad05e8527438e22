/*
 * Runs the window's staged startup after the first render. It shows a saved overview right away,
 * then waits for the database and catalog loads and stores their results in shared fields. It then
 * fills the replay rows, showing the newest 30 first when the library is larger. After that it
 * starts the monitor, runs background cleanups, optionally checks for updates and runs a showcase
 * export when one is requested on the command line. The second class part turns matches,
 * participants and eliminations into display rows, so `catalog`, `seasons` and `outfitImages` must
 * already be set.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaPoint = System.Windows.Point;
using MediaSize = System.Windows.Size;
using MediaBrushConverter = System.Windows.Media.BrushConverter;

namespace FNReplayStats;

public partial class MainWindow
{
    async void OnContentRendered(object? sender, EventArgs e)
    {
        // Unsubscribing first means this startup runs once, even if ContentRendered fires again.
        ContentRendered -= OnContentRendered;
        try
        {
            ReplayOverview? overview = await overviewLoad;
            // The window can close during any await, so each resume checks `closing` before
            // touching the UI or fields.
            if (closing) return;
            if (overview is not null)
            {
                ShowOverview(overview);
                Scope.Text = "Showing saved totals while your replay library loads…";
            }
            // Both loads are awaited together before anything is assigned, so a failure in either
            // goes to the catch with no fields changed.
            await Task.WhenAll(databaseLoad, catalogLoad);
            if (closing) return;
            var imported = await databaseLoad;
            db = imported.Database;
            var (newCatalog, newSeasons, newArchive, newOutfits, newWeapons) = await catalogLoad;
            catalog = newCatalog;
            seasons = newSeasons;
            mapArchive = newArchive;
            outfitImages = newOutfits;
            weaponImages = newWeapons;
            // Set only after every loaded field is in place.
            ready = true;
            ConfigureMonitor();
            // For example, with 120 recent matches, rows 1–30 appear first. The dispatcher then
            // yields at background priority so the window can render, and only then is RefreshData
            // called with null instead of the imported list.
            if (imported.RecentMatches.Count > 30)
            {
                var newestPage = imported.RecentMatches.Take(30);
                SetReplayRows(newestPage);
                if (overview is null) Scope.Text = "Loading the rest of your replay library…";
                await Dispatcher.Yield(DispatcherPriority.Background);
                if (closing) return;
                await RefreshData(null);
            }
            else
            {
                await RefreshData(imported.RecentMatches);
            }
            if (PlayerListsPage.Visibility == Visibility.Visible) await RefreshPlayerLists();
            // Drops the references so the async method's state no longer holds the overview and
            // import result.
            overview = null;
            imported = default;
        }
        catch (Exception error)
        {
            // On failure startup ends here: startupComplete stays false and the monitor is not
            // started.
            if (!closing) Scope.Text = $"Replay library could not be loaded: {error.Message}";
            return;
        }
        await Dispatcher.Yield(DispatcherPriority.Background);
        if (closing) return;
        startupComplete = true;
        monitor?.Start();
        // Fire-and-forget; exceptions from these tasks are not observed here.
        _ = Task.Run(() => DataPack.CleanupLegacyAssets(Settings.DataFolder));
        if (DesktopUpdater.SingleFileRelease) _ = Task.Run(() => LegacyInstallCleanup.Run(DesktopUpdater.InstallDirectory, AppContext.BaseDirectory));
        if (settings.AutoUpdate) await CheckForUpdates();
        if (closing) return;
        var showcaseArgument = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--showcase-output="));
        // The slice removes the 18-character "--showcase-output=" prefix, so
        // "--showcase-output=out" yields "out", which is resolved to a full path.
        if (showcaseArgument is not null) await ShowcaseExport.Run(this, Path.GetFullPath(showcaseArgument[18..]));
    }
}
public partial class MainWindow : Window
{
    (List<object> Imports, Dictionary<string, List<Ranking>> Rankings) OverviewState(ReplayOverview overview, List<Match> library, string account)
    {
        // Persists the overview before building the import list and rankings.
        overview.Save(Settings.DataFolder);
        return (db.Imports(), Analytics.Rankings(library, account, catalog.WeaponName));
    }
    /// <summary>
    /// When the focused participant is the owner, placement comes from the match, and kills fall
    /// back to match kills. A missing value shows "—". A duration of 754 seconds gives "12:34". The
    /// crown flag needs an owner focus.
    /// </summary>
    IEnumerable<GameRow> RecentGameRows(IEnumerable<Match> library) => library.Select(m=>
    {
        var own = m.Focus(settings.PlayerAccountId);
        return new GameRow(m, LocalDisplay.DateTime(m.PlayedAt), catalog.Name("mode", m.Mode),
            (own?.Owner==true?m.Placement:own?.Placement)?.ToString()??"—", (own?.Kills??(own?.Owner==true?m.Kills:null))?.ToString()??"—",
            TimeSpan.FromSeconds(m.Duration).ToString(@"mm\:ss"), seasons.Name(m.Branch), ReplayRewardCards(m), own?.Owner==true&&m.CrownVictory,
            ReplaySpriteCards(m));
    });
    bool RecentGameSelected(GameRow row, string selectedId) => row.Match.Id==selectedId;
    Match LoadGame(GameRow gameRow) => db.LoadMatch(gameRow.Match.Id);
    static ChartSegment PlatformSegment(IGrouping<string, Participant> g, int i, string[] palette) => new ChartSegment(g.Key, g.Count(), palette[i % palette.Length], FaIcon.Platform(g.Key));
    RosterEntry CreateRosterEntry(Participant p, Participant? owner)
    {
        // LastOrDefault takes the latest final elimination of this player; a player with a null Id
        // never matches.
        var finalElimination = selected.Eliminations.LastOrDefault(e => Analytics.Final(e) && p.Id is not null && e.VictimId==p.Id);
        var detail = finalElimination is null ? "—" : $"by {finalElimination.Killer} with {catalog.WeaponName(finalElimination)}{(finalElimination.DistanceMeters is {} d ? $" ({d:0}m)" : "")}";
        // The last flag is true only when the owner made this player's final elimination.
        return new RosterEntry(p, catalog.Name("outfit", p.OutfitId), Portrait(outfitImages.Find(p.OutfitId, catalog.Find("outfit", p.OutfitId)?.Image)), detail, owner?.Id is int ownerId && finalElimination?.KillerId==ownerId);
    }
    /// <summary>
    /// Negative times are clamped to 00:00. Revived takes precedence over Knocked when both are
    /// set.
    /// </summary>
    object TimelineRow(Elimination e) => new{
        Time=TimeSpan.FromSeconds(Math.Max(0,e.Time)).ToString(@"mm\:ss"), e.Killer,e.Victim,
        Weapon=catalog.WeaponName(e),Type=e.Revived?"Revive":e.Knocked?"Knock":"Elimination", Evidence=e.WeaponId==null?"Weapon category from recorded death data":e.WeaponId+" · "+e.WeaponEvidence
    };
    /// <summary>
    /// Compares by reference, so only the exact selected participant instance matches.
    /// </summary>
    bool RosterRowSelected(RosterEntry row) => ReferenceEquals(row.Player, selectedPlayer);
    static bool FinalEliminationOf(Participant p, Elimination e) => Analytics.Final(e) && p.Id is not null && e.VictimId==p.Id;
}
