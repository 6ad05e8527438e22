/*
 * Runs the main window's startup and its library refresh. The constructor starts three background
 * loads before building the UI: the saved overview, the database with LoadRecent(31), and the
 * catalogs and map archive. It then loads settings, applies the season theme, fills the settings
 * controls and wires the status, scan, playback and update timers. RefreshData is the central
 * update: it reloads matches, may infer the account, recomputes the overview tiles and chest
 * totals, rebuilds the game list, marks both collections dirty, and builds ranking panels from
 * work done off the UI thread. Replay monitor events are marshalled to the UI thread through
 * Dispatcher.BeginInvoke, and the closing flag is checked after each await and in every handler.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Data;
using System.Windows.Threading;
using Matrix = System.Windows.Media.Matrix;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;
using Wpf = System.Windows;

namespace FNReplayStats;

public partial class MainWindow : Window
{
    private List<Match> matches = [];
    private List<RosterEntry> roster = [];
    /// <summary>
    /// Keyed case-insensitively, so ids that differ only in case share one cached image.
    /// </summary>
    private readonly Dictionary<string, BitmapImage> portraits = new(StringComparer.OrdinalIgnoreCase);
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Started on Loaded; each tick checks for updates only while AutoUpdate is on in the settings.
    /// </summary>
    private readonly DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromHours(6) };
    /// <summary>
    /// Each tick hides the status bar and scan banner only when no scan is busy and no replays are
    /// loading; otherwise the timer keeps ticking.
    /// </summary>
    private readonly DispatcherTimer statusHideTimer = new() { Interval = TimeSpan.FromSeconds(6) };
    /// <summary>
    /// Advances the timeline every 100 ms while playback runs.
    /// </summary>
    private readonly DispatcherTimer playback = new() { Interval = TimeSpan.FromMilliseconds(100) };
    private readonly Stopwatch playbackClock = new();
    private IReadOnlyList<SeasonTheme> seasonThemes = [];
    private readonly Stopwatch scanClock = new();
    private readonly DispatcherTimer scanTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Dictionary<string, BitmapImage> mapBitmaps = new(StringComparer.OrdinalIgnoreCase);
    private CollectionRow[] collectionRows = [];
    /// <summary>
    /// Both flags start true so the first visit to each collection page counts it.
    /// </summary>
    private bool rewardCollectionDirty = true;
    private bool spriteCollectionDirty = true;
    /// <summary>
    /// These three tasks start in the constructor, before InitializeComponent, so loading overlaps
    /// window creation.
    /// </summary>
    private readonly Task<ReplayOverview?> overviewLoad;
    private readonly Task<(Database Database, List<Match> RecentMatches)> databaseLoad;
    private readonly Task<(Catalog, SeasonCatalog, BundledMapArchive, OutfitImages, OutfitImages)> catalogLoad;
    public MainWindow()
    {
        // Unreadable settings are reported once, and the window continues with a default Settings
        // instance.
        try { settings = Settings.Load(); }
        catch (Exception ex)
        {
            MessageBox.Show("Settings could not be read. Defaults will be used.\n" + ex.Message);
            settings = new Settings();
        }
        // Captured into a local so the background overview load uses the account known at startup.
        var startupAccount = settings.PlayerAccountId;
        overviewLoad = Task.Run(() => ReplayOverview.Load(Settings.DataFolder, startupAccount));
        databaseLoad = Task.Run(() =>
        {
            var startupDb = new Database(System.IO.Path.Combine(Settings.DataFolder, "replays.db"));
            // The task returns the opened database together with the result of LoadRecent(31).
            return (startupDb, startupDb.LoadRecent(31));
        });
        catalogLoad = Task.Run(() => (new Catalog(), new SeasonCatalog(), new BundledMapArchive(), new OutfitImages("", "fnitem"), new OutfitImages("", "fnweapon")));
        seasonThemes = SeasonThemes.Load(null);
        SeasonThemes.Apply(SeasonThemes.Resolve(seasonThemes, settings.Theme));
        InitializeComponent();
        // A null overview fills every tile with "—" placeholders until real data arrives.
        ShowOverview(null);
        Title = $"FN Replay Stats · v{DesktopUpdater.InstalledVersion.ToString(3)}";
        HeaderVersion.Text = $"v{DesktopUpdater.InstalledVersion.ToString(3)}";
        ThemeSelector.ItemsSource = new[] { new ThemeChoice("auto", "Newest theme · follow new seasons") }.Concat(seasonThemes.Select(t => new ThemeChoice(t.Id, t.Name))).ToList();
        // A saved theme id that no longer exists falls back to "auto".
        ThemeSelector.SelectedValue = seasonThemes.Any(t => t.Id == settings.Theme) ? settings.Theme : "auto";
        UpdateScanButtonGradient();
        AutoUpdateCheck.IsChecked = settings.AutoUpdate;
        // Standalone builds disable both update controls, and the status text says to replace the
        // executable.
        AutoUpdateCheck.IsEnabled = CheckUpdateButton.IsEnabled = !Standalone;
        UpdateStatus.Text = Standalone ? "Standalone build · replace this executable to update." : $"Installed version {DesktopUpdater.InstalledVersion.ToString(3)} · checks at startup and every 6 hours when enabled";
        FolderBox.Text = settings.ReplayFolder;
        ArchiveBox.Text = settings.ArchiveFolder;
        ArchiveCheck.IsChecked = settings.ArchiveEnabled;
        AccountBox.Text = settings.PlayerAccountId;
        DataPath.Text = "Local data: " + Settings.DataFolder;
        ImportNoticeCheck.IsChecked = settings.ImportNotifications;
        notifications = new ImportNotifications(OpenImportedMatch);
        notifications.Failed += message => SetStatus(message);
        // Hides the activity bar and scan banner only once no scan is busy and no replays are
        // loading; otherwise it keeps ticking.
        statusHideTimer.Tick += (_, _) => { if (!scanBusy && loadingReplays == 0) { statusHideTimer.Stop(); ActivityStatusBar.Visibility = ScanBanner.Visibility = Visibility.Collapsed; } };
        scanTimer.Tick += (_, _) => ScanElapsed.Text = $"{scanClock.Elapsed:mm\\:ss} elapsed";
        // The position is clamped to Maximum. Starting at 30 with 12.5 s elapsed sets 42.5, and
        // playback stops once the end is reached.
        playback.Tick += (_, _) =>
        {
            advancingPlayback = true;
            try { Timeline.Value = Math.Min(Timeline.Maximum, playbackStart + playbackClock.Elapsed.TotalSeconds); }
            finally { advancingPlayback = false; }
            if (Timeline.Value >= Timeline.Maximum) StopPlayback();
        };
        // Inventory cards are re-rendered at the current timeline position whenever their area
        // resizes, once ready and with a match selected.
        InventoryCards.SizeChanged += (_, _) => { if (ready && selected is not null) RenderInventory(Timeline.Value); };
        ShowPage(0);
        Scope.Text = "Loading saved replays…";
        EmptyGames.Visibility = Visibility.Collapsed;
        ContentRendered += OnContentRendered;
        Loaded += (_, _) => updateTimer.Start();
        // The async tick handler runs a check only while AutoUpdate is set.
        updateTimer.Tick += async (_, _) => { if (settings.AutoUpdate) await CheckForUpdates(); };
        Closing += WindowClosing;
    }

    /// <summary>
    /// Creates the replay monitor over the current database and settings. Every event handler
    /// except Imported posts its work to the UI thread.
    /// </summary>
    private void ConfigureMonitor()
    {
        monitor = new ReplayMonitor(db, settings);
        monitor.Changed += s => Dispatcher.BeginInvoke(() => { if (!closing) { SetStatus(s); RefreshImports(); } });
        // Player lists are refreshed only while their page is visible.
        monitor.LibraryChanged += () => Dispatcher.BeginInvoke(() => { if (!closing) { RefreshData(); if (PlayerListsPage.Visibility == Visibility.Visible) RefreshPlayerLists(); } });
        monitor.Progress += progress => Dispatcher.BeginInvoke(() =>
        {
            if (closing) return;
            // The banner is shown also on the busy-to-idle transition, so the final counts stay
            // visible.
            var wasBusy = scanBusy;
            scanBusy = progress.Busy;
            if (scanBusy || wasBusy) ShowActivityStatus();
            if (scanBusy || wasBusy) ScanBanner.Visibility = Visibility.Visible;
            // The clock restarts only when it is not already running, so a stream of busy events
            // keeps one elapsed time.
            if (progress.Busy && !scanClock.IsRunning) { scanClock.Restart(); scanTimer.Start(); }
            // The end of a scan stops the clock and reloads the import list.
            if (!progress.Busy) { scanClock.Stop(); scanTimer.Stop(); RefreshImports(); }
            ScanButton.IsEnabled = ScanFolderButton.IsEnabled = ScanArchiveButton.IsEnabled = !progress.Busy;
            ScanInfo.Text = $"{progress.Phase}{(progress.File.Length > 0 ? " · " + progress.File : "")} · {progress.Completed}/{progress.Total} checked · {progress.Imported} imported · {progress.Skipped} up to date · {progress.Waiting} waiting · {progress.Stopped} stopped";
            ScanBar.IsIndeterminate = progress.Busy;
            // Math.Max keeps the bar's maximum at 1 or more when the total is zero.
            ScanBar.Maximum = Math.Max(1, progress.Total); ScanBar.Value = progress.Completed;
            ScanElapsed.Text = $"{scanClock.Elapsed:mm\\:ss} elapsed";
        });
        // Runs on the thread that raised Imported, with no dispatch, so NotifyListEncounters does
        // its database work there.
        monitor.Imported += match => { if (!closing) NotifyListEncounters(match); };
        // Before startup completes, the monitor is only configured, not started.
        if (startupComplete) monitor.Start();
    }

    /// <summary>
    /// Runs on the monitor's thread: the match's list encounters are claimed there, then shown on
    /// the UI thread when import notices are on or a list was encountered.
    /// </summary>
    private void NotifyListEncounters(Match match)
    {
        // Claims this match's list encounters before posting to the UI thread.
        var encounters = db.ClaimListEncounters(match);
        Dispatcher.BeginInvoke(() =>
        {
            // Shows a notice when import notices are on, or when at least one list encounter was
            // claimed even with notices off.
            if (!closing && (settings.ImportNotifications || encounters.Count > 0))
                notifications.Imported(match, settings.ImportNotifications, encounters);
        });
    }
    /// <summary>
    /// A call made while a load is running is dropped, not queued as RefreshData does.
    /// </summary>
    private async Task RefreshImports()
    {
        if (loadingImports || closing) return;
        loadingImports = true;
        try {
            var imports = await Task.Run(db.Imports);
            if (!closing) Imports.ItemsSource = imports;
        } catch (Exception ex) { if (!closing) SetStatus("Import activity: " + ex.Message); }
        finally { loadingImports = false; }
    }

    /// <summary>
    /// Does nothing until ready is set or once the window is closing. Passing loadedMatches skips
    /// the database load.
    /// </summary>
    private async Task RefreshData(List<Match>? loadedMatches = null)
    {
        if (!ready || closing) return;
        // Any number of calls during a refresh collapse into one rerun.
        if (refreshing) { refreshAgain = true; return; }
        refreshing = true;
        try
        {
            var library = loadedMatches ?? await Task.Run(db.Load);
            if (closing) return;
            matches = library;
            // The account is inferred only when both the saved setting and the text box are blank;
            // a detected id is saved right away.
            if (string.IsNullOrWhiteSpace(settings.PlayerAccountId) && string.IsNullOrWhiteSpace(AccountBox.Text))
            {
                var detected = AccountDetection.Infer(matches);
                if (detected is not null) { settings.PlayerAccountId = detected; AccountBox.Text = detected; settings.Save(); SetStatus("Epic account detected from replay owners"); }
            }
            var account = settings.PlayerAccountId;
            // Keeps only matches for which Tracked yields a player; wins, kills, deaths and
            // placements all come from these pairs.
            var active = matches.Select(Tracked).Where(x => x.Item2 is not null).Select(x => (Match: x.Item1, Player: x.Item2!)).ToList();
            // A win is a placement of exactly 1 for the tracked player.
            var selfWins = active.Count(x => MemberPlacement(x.Match, x.Player) == 1);
            var kills = active.Sum(x => MemberKills(x.Match, x.Player));
            var deaths = active.Sum(x => MemberDeaths(x.Match, x.Player));
            var latest = matches.MaxBy(m => m.PlayedAt);
            // The chest season follows the newest match's branch; with no matches it is null.
            var season = latest is not null ? ChestTracking.Season(latest.Branch) : null;
            var counted = ChestTracking.SeasonTotal(matches, settings.PlayerAccountId, season);
            // For example, 40 replays with 3 unusable gives 37 counted games.
            var countedGames = counted.AccountBrMatches - counted.MissingChestData;
            var seasonName = latest is not null ? seasons.Name(latest.Branch) : "Current mini-season";
            var placements = MemberPlacements(active).ToList();
            // Average placement is null when no placements exist, which the tile shows as "—".
            var overview = new ReplayOverview(account, active.Count, selfWins, kills, deaths, placements.Count == 0 ? null : placements.Average(),
                counted.Chests, countedGames,
                seasonName.Contains("Mini Season", StringComparison.OrdinalIgnoreCase) || latest is null ? "MINI-SEASON CHESTS" : "SEASON CHESTS",
                $"{seasonName} · Battle Royale + Zero Build · replay owner only · {countedGames}/{counted.AccountBrMatches} replays counted.\n" + ChestTracking.Describe(ChestTracking.SeasonCounts(matches, account!, season)) + (counted.MissingChestData > 0 ? $" {counted.MissingChestData} replays need rescanning or have unavailable chest data." : ""));
            ShowOverview(overview);
            EmptyGames.Visibility = matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            Scope.Text = matches.Count == 0 ? "Your replay library is ready. Finish a match to start building your stats." : $"{matches.Count} stored matches · {active.Count} with the selected player · based on recorded match data.";
            SetReplayRows(matches);
            // Both collections are marked dirty first, then the UI yields at Background priority
            // so queued higher-priority dispatcher work runs before any visible collection is
            // recounted.
            rewardCollectionDirty = spriteCollectionDirty = true;
            await Dispatcher.Yield(DispatcherPriority.Background);
            if (closing) return;
            RefreshVisibleCollections();
            // Imports and rankings are computed on the thread pool from the same overview, match
            // list and account.
            var (imports, rankings) = await Task.Run(() => OverviewState(overview, matches, account));
            if (closing) return;
            RankingPanels.Children.Clear();
            foreach (var category in rankings)
            {
                var panel = new StackPanel { MinHeight = 115 };
                panel.Children.Add(new TextBlock { Text = category.Key.ToUpperInvariant(), FontFamily = (FontFamily)FindResource("DisplayFont"), FontWeight = FontWeights.Bold, FontSize = 18, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 15) });
                // A category with no items shows a waiting message in place of rows.
                if (category.Value.Count == 0) panel.Children.Add(new TextBlock { Text = "Waiting for your first encounters.", Foreground = ColorBrush("#B0A4C9"), FontSize = 12, Margin = new Thickness(0, 14, 0, 12) });
                else foreach (var item in category.Value.Take(5))
                {
                    var row = new DockPanel { Margin = new Thickness(0, 4, 0, 8) };
                    var count = new TextBlock { Text = item.Count.ToString(), Foreground = ColorBrush("#35E6FF"), FontWeight = FontWeights.Bold, Margin = new Thickness(12, 0, 0, 0) };
                    DockPanel.SetDock(count, Dock.Right); row.Children.Add(count);
                    // Only the text before " [" is shown, with the full label kept in the tooltip.
                    var labelText = item.Label.Split(" [")[0];
                    row.Children.Add(new TextBlock { Text = labelText, ToolTip = item.Label, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = ColorBrush("#D2C5EB"), FontSize = 12, Margin = new Thickness(0) });
                    panel.Children.Add(row);
                    var bar = new Grid { Height = 3, Margin = new Thickness(0, 0, 0, 8) };
                    // Bar widths are star sizes relative to the first item's count: with a first
                    // count of 10 and an item count of 4 they are 4* and 6*. The 0.01 floor lets
                    // the first item's bar fill its row.
                    bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(item.Count, GridUnitType.Star) });
                    bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.01, category.Value[0].Count - item.Count), GridUnitType.Star) });
                    bar.Children.Add(new Border { Background = (Brush)FindResource("Spectrum"), CornerRadius = new CornerRadius(2) });
                    panel.Children.Add(bar);
                }
                RankingPanels.Children.Add(new ContentControl { Style = (Style)FindResource("Panel"), Content = panel, Margin = new Thickness(0, 0, 16, 16), Padding = new Thickness(20) });
            }
            Imports.ItemsSource = imports;
        }
        catch (Exception ex)
        {
            if (!closing) SetStatus("Library refresh: " + ex.Message);
        }
        finally
        {
            refreshing = false;
            // The rerun happens after refreshing is cleared, so it is not turned away as a
            // concurrent call.
            if (refreshAgain && !closing) { refreshAgain = false; await RefreshData(); }
        }
    }

    /// <summary>
    /// Updates the six career tiles and the chest tile in place. A null overview shows "—" for
    /// every value.
    /// </summary>
    private void ShowOverview(ReplayOverview? overview)
    {
        SetCard(CareerTiles, 0, "MATCHES", overview?.Matches.ToString("N0") ?? "—", "◈", "#35E6FF", "");
        SetCard(CareerTiles, 1, "VICTORIES", overview?.Wins.ToString("N0") ?? "—", "♛", "#FFE93E", "");
        // Zero matches shows "0.0%" rather than dividing by zero.
        SetCard(CareerTiles, 2, "WIN RATE", overview is { } o ? $"{(o.Matches == 0 ? 0 : 100.0 * o.Wins / o.Matches):0.0}%" : "—", "↗", "#39FF8A", "");
        SetCard(CareerTiles, 3, "ELIMINATIONS", overview?.Kills.ToString("N0") ?? "—", "⌖", "#FF2EA6", "");
        // K/D shows only when deaths are above zero; 25 kills over 10 deaths gives "2.50".
        SetCard(CareerTiles, 4, "K / D", overview is { Deaths: > 0 } kd ? ((double)kd.Kills / kd.Deaths).ToString("0.00") : "—", "◇", "#9B6BFF", "");
        SetCard(CareerTiles, 5, "AVG. PLACEMENT", overview?.AveragePlacement is { } p ? $"#{p:0.0}" : "—", "#", "#FF5D8F", "");
        var counted = overview?.CountedGames ?? 0;
        var totalText = overview is not null ? $"{counted:N0} {(counted == 1 ? "Game" : "Games")} Total" : "— Games Total";
        // For example, 74 chests over 37 counted games gives "2.0" per game; zero counted games
        // shows "—".
        var avg = overview is not null && counted > 0 ? $"{(double)overview.Chests / counted:F1}" : "—";
        SetCard(ChestTiles, 0, overview?.ChestLabel ?? "SEASON CHESTS", overview is not null && counted > 0 ? overview.Chests.ToString("N0") : "—", "treasure-chest", "#FFE93E", avg + " per Game\n" + totalText);
        // Only the null call made from the constructor sets the detail-below-value layout and
        // binds the chest tile's width to the first career tile.
        if (overview is null)
        {
            var overviewChestTile = (MetricCard)ChestTiles.Children[0];
            overviewChestTile.DetailBelowValue = true;
            overviewChestTile.SetBinding(WidthProperty, new Binding("ActualWidth") { Source = CareerTiles.Children[0] });
        }
        ChestTiles.ToolTip = overview?.ChestTooltip;

        // Reuses the MetricCard already at that index, or appends a new one, so repeated calls
        // update the tiles instead of stacking new ones.
        void SetCard(Panel tiles, int index, string label, string value, string glyph, string color, string detail)
        {
            if (index < tiles.Children.Count && tiles.Children[index] is MetricCard card)
            {
                card.Label = label; card.Value = value; card.Glyph = glyph; card.Color = color; card.Detail = detail;
            }
            else tiles.Children.Add(new MetricCard { Label = label, Value = value, Glyph = glyph, Color = color, Detail = detail });
        }
    }

    /// <summary>
    /// Rebuilds the game rows and re-selects the previously selected match by id; if that match is
    /// gone, nothing is selected.
    /// </summary>
    private void SetReplayRows(IEnumerable<Match> library)
    {
        var selectedId = (Games.SelectedItem as GameRow)?.Match.Id;
        var rows = RecentGameRows(library).ToList();
        // The flag is cleared in finally, so an exception during the swap cannot leave it set.
        restoringGameSelection = true;
        try { Games.ItemsSource = rows; if (selectedId is not null) Games.SelectedItem = rows.FirstOrDefault(r => r.Match.Id == selectedId); }
        finally { restoringGameSelection = false; }
    }

    private async void RefreshClick(object sender, RoutedEventArgs e) => await RefreshData();
    /// <summary>
    /// Re-applies the theme chosen in the settings, then refreshes what depends on it: the scan
    /// button gradient, an open fullscreen window's background and both charts.
    /// </summary>
    private void ApplySeasonTheme()
    {
        SeasonThemes.Apply(SeasonThemes.Resolve(seasonThemes, settings.Theme));
        UpdateScanButtonGradient();
        if (fullscreen is not null) fullscreen.Background = ColorBrush("#0A0420");
        LobbyChartRefresh();
    }

    /// <summary>
    /// Invalidating forces both charts to redraw with the current theme brushes.
    /// </summary>
    private void LobbyChartRefresh()
    {
        LobbyChart.InvalidateVisual();
        PlatformChart.InvalidateVisual();
    }
}
