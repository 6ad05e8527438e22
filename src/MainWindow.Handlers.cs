/*
 * Event handlers and helpers for the main window. They cover theme switching, page navigation, the
 * status bar, scan buttons, opening and rendering a replay, renaming, timeline playback, update
 * checks and the personal stat tiles. Selecting a game row loads its detail on a worker thread,
 * then fills the tiles, charts, roster, feed, timeline and map. The `ready` flag blocks handlers
 * until the window is initialised, and `closing` stops them from touching the UI during shutdown.
 * The `gameLoad` counter discards loads that a newer selection has superseded, and `selected` is
 * re-rendered whenever the theme changes.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FNReplayStats;

public partial class MainWindow
{
    /// <summary>
    /// Saves and applies the theme, then awaits a data refresh and redraws the open replay so it
    /// picks up the new brushes. After that it recomputes the nav highlight. Because &amp;&amp;
    /// binds tighter than ||, a button is active when it is the Replays button and the match tab is
    /// showing, or when its Tag indexes a visible page.
    /// </summary>
    private async void ThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        // The `ready` check stops the initial filling of the selector from saving settings and
        // re-rendering before startup finishes.
        if (!ready || ThemeSelector.SelectedValue is not string theme) return;
        settings.Theme = theme;
        settings.Save();
        ApplySeasonTheme();
        await RefreshData();
        if (selected is not null)
        {
            RenderPersonalStats(selected);
            RenderInventory(Timeline.Value);
            DrawMap();
        }
        foreach (var button in new[] { NavReplays, NavImports, NavSettings, NavPlayerLists, NavRewards, NavSprites })
        {
            var isActive = button == NavReplays && MatchTab.Visibility == Visibility.Visible ||
                           int.TryParse(button.Tag?.ToString(), out var index) &&
                           MainPages.Children[index].Visibility == Visibility.Visible;
            button.Foreground = ColorBrush(isActive ? "#35E6FF" : "#B0A4C9");
            button.BorderBrush = ColorBrush(isActive ? "#35E6FF" : "#403F2E60");
        }
    }

    /// <summary>
    /// The button's Tag holds the page index. Any fullscreen view is closed first so it does not
    /// outlive the page change.
    /// </summary>
    private void NavigateClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || !int.TryParse(button.Tag?.ToString(), out var page)) return;
        fullscreen?.Close();
        ShowPage(page);
    }

    /// <summary>
    /// Page 1 is the replay detail view, so leaving it stops playback. Every other child of
    /// MainPages is collapsed. Showing page 0 clears the game selection, which lets the same row
    /// raise SelectionChanged again later. The page number is then mapped from 1 to 0 so the
    /// Replays button stays lit: ShowPage(1) shows child 1 but highlights the button whose Tag is
    /// "0".
    /// </summary>
    private void ShowPage(int page)
    {
        if (page != 1) StopPlayback();
        for (var index = 0; index < MainPages.Children.Count; index++)
            MainPages.Children[index].Visibility = index == page ? Visibility.Visible : Visibility.Collapsed;
        if (page == 0) Games.SelectedItem = null;
        if (ready && page == 4) RefreshPlayerLists();
        if (ready) RefreshVisibleCollections();
        if (page == 1) page = 0;
        foreach (var button in new[] { NavReplays, NavImports, NavSettings, NavPlayerLists, NavRewards, NavSprites })
        {
            var isActive = button.Tag?.ToString() == page.ToString();
            button.Foreground = ColorBrush(isActive ? "#35E6FF" : "#B0A4C9");
            button.BorderBrush = ColorBrush(isActive ? "#35E6FF" : "#403F2E60");
        }
    }

    /// <summary>
    /// Messages starting with "Watching " only update the text and never reveal the activity bar.
    /// All other messages reveal it and restart its hide timer.
    /// </summary>
    private void SetStatus(string message)
    {
        var changed = Status.Text != message;
        Status.Text = message;
        // The waiting message is refreshed repeatedly; only a changed message reopens the status area.
        if (message.StartsWith("Waiting for replay folder:", StringComparison.Ordinal))
        {
            if (changed) ShowActivityStatus();
            return;
        }
        if (message.StartsWith("Watching ", StringComparison.Ordinal)) return;
        ShowActivityStatus();
    }

    private void ShowActivityStatus()
    {
        ActivityStatusBar.Visibility = Visibility.Visible;
        // Stopping before starting resets the interval, so the bar stays visible for the full
        // period after the latest message.
        statusHideTimer.Stop();
        statusHideTimer.Start();
    }

    private void ScanButtonSizeChanged(object sender, SizeChangedEventArgs e) => UpdateScanButtonGradient();

    /// <summary>
    /// Builds a diagonal gradient in absolute pixel coordinates, so it must be rebuilt on every
    /// size change. For a 200×40 button the radius is 60, and the gradient runs from (40,80) to
    /// (160,-20): bottom-left to top-right through the centre. Light themes use fixed gold tones,
    /// and dark themes take the palette's "Shadow" colour for both ends.
    /// </summary>
    private void UpdateScanButtonGradient()
    {
        if (ScanButton is null || SeasonThemes.Current.Palette.Count == 0) return;
        var width = ScanButton.ActualWidth;
        var height = ScanButton.ActualHeight;
        // Before layout the actual size is 0, and a zero-size gradient would be meaningless.
        if (width <= 0 || height <= 0) return;
        var radius = (width + height) / 4;
        var dark = (Color)ColorConverter.ConvertFromString(SeasonThemes.Current.IsLight ? "#805A20" : SeasonThemes.Current.Palette["Shadow"]);
        Application.Current.Resources["ThemeScanFill"] = new LinearGradientBrush(
            new GradientStopCollection
            {
                new(dark, 0),
                new((Color)ColorConverter.ConvertFromString(SeasonThemes.Current.IsLight ? "#C8A047" : "#D1D5DB"), 0.55),
                new(dark, 1)
            },
            new Point(width / 2 - radius, height / 2 + radius),
            new Point(width / 2 + radius, height / 2 - radius))
        { MappingMode = BrushMappingMode.Absolute };
    }

    private void ScanClick(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        ShowScanQueued("Replay");
        monitor?.Scan();
    }

    private void ScanArchiveClick(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        ShowScanQueued("Archive");
        monitor?.ScanArchive();
    }

    /// <summary>
    /// Marks a scan as busy and disables all three scan buttons, which prevents a second scan being
    /// queued from the UI. The progress bar goes indeterminate because no progress count is known
    /// yet.
    /// </summary>
    private void ShowScanQueued(string source)
    {
        scanBusy = true;
        ScanFolderButton.IsEnabled = ScanArchiveButton.IsEnabled = ScanButton.IsEnabled = false;
        ScanBanner.Visibility = Visibility.Visible;
        ScanInfo.Text = source + " scan queued";
        ScanBar.IsIndeterminate = true;
        SetStatus(ScanInfo.Text);
    }

    /// <summary>
    /// `gameLoad` is incremented before the null check, so even clearing the selection invalidates
    /// any load still in flight. When the selection is restored while the match tab is hidden,
    /// nothing loads. A restore that does load skips the scroll-to-top.
    /// </summary>
    private async void GameSelected(object sender, SelectionChangedEventArgs e)
    {
        if (restoringGameSelection && MatchTab.Visibility != Visibility.Visible) return;
        var request = ++gameLoad;
        if (Games.SelectedItem is not GameRow gameRow) return;
        var scrollToTop = !restoringGameSelection;
        loadingReplays++;
        SetStatus("Loading replay details…");
        Match detail;
        // LoadGame runs on the thread pool. `loadingReplays` is decremented in finally, so it
        // stays balanced when loading throws.
        try { detail = await Task.Run(() => LoadGame(gameRow)); }
        catch (Exception error) { if (!closing) SetStatus("Replay could not be loaded: " + error.Message); return; }
        finally { loadingReplays--; }
        // A newer selection or a closing window means this result is stale and is dropped before
        // any UI state changes.
        if (closing || request != gameLoad || detail is null) return;
        // Playback is stopped before `selected` is replaced, so no tick advances the old match's
        // timeline.
        StopPlayback();
        selected = detail;
        fallbackFrame = null;
        ShowPage(1);
        matchArtwork = null;
        mapLoad?.Cancel();
        MatchTitle.Text = catalog.Name("mode", selected.Mode);
        MatchInfo.Text = $"{selected.DisplayName}\n{LocalDisplay.DateTime(selected.PlayedAt)}  /  {seasons.Name(selected.Branch)}  /  {selected.Branch}";
        var rewards = ReplayRewardCards(selected);
        MatchRewardItems.ItemsSource = rewards;
        MatchRewardSection.Visibility = rewards.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        var sprites = ReplaySpriteCards(selected);
        MatchSpriteItems.ItemsSource = sprites;
        MatchSpriteSection.Visibility = sprites is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        LayoutMatchRewards();
        var personal = PersonalEliminationCounts(selected);
        MatchTiles.Children.Clear();
        Metric(MatchTiles, "YOUR PLACE", selected.Placement is { } place ? $"#{place}" : "—", selected.CrownVictory ? "crown" : "♛", "#FFE93E", "", false);
        Metric(MatchTiles, "YOUR ELIMS", selected.Kills?.ToString() ?? "—", "⌖", "#39FF8A", $"{personal.Players} Players / {personal.Bots} Bots", true);
        Metric(MatchTiles, "YOUR DAMAGE", selected.Damage?.ToString("N0") ?? "—", "↗", "#FF5D8F", "", false);
        // Humans are players who are neither bots nor NPCs. Any NPC counts only as an NPC, even
        // when it is also flagged as a bot.
        Metric(MatchTiles, "PLAYERS", selected.Players.Count(p => !p.Bot && !p.Npc).ToString(), "user", "#35E6FF", "", false);
        Metric(MatchTiles, "BOTS / AI", selected.Players.Count(p => p.Bot && !p.Npc).ToString(), "robot", "#FF2EA6", "", false);
        Metric(MatchTiles, "NPCs IDENTIFIED", selected.Players.Count(p => p.Npc).ToString(), "ghost", "#FFE93E", "", false);
        LobbyChart.SetCounts(selected.Players.Count(p => !p.Bot && !p.Npc), selected.Players.Count(p => p.Bot && !p.Npc), selected.Players.Count(p => p.Npc));
        var palette = new[] { "#FFE93E", "#35E6FF", "#FF2EA6", "#39FF8A", "#9B6BFF", "#FF5D8F", "#72B8FF", "#D2C5EB", "#CCFA99" };
        // Human players are grouped by platform, largest group first, and each group's rank is
        // passed with the palette to build its segment.
        PlatformChart.SetSegments(selected.Players.Where(p => !p.Bot && !p.Npc).GroupBy(p => p.Platform).OrderByDescending(g => g.Count()).Select((g, i) => PlatformSegment(g, i, palette)), "HUMANS");
        RenderPersonalStats(selected, personal);
        var owner = selected.Players.FirstOrDefault(p => p.Owner);
        roster = Analytics.RosterOrder(selected.Players).Select(p => CreateRosterEntry(p, owner)).ToList();
        Players.ItemsSource = roster;
        FullscreenButton.IsEnabled = true;
        Feed.ItemsSource = selected.Eliminations.OrderBy(s => s.Time).Select(TimelineRow).ToList();
        // Uses Duration when it is positive. Otherwise it falls back to the latest route point
        // time, or 0 when there are no route points, and then enforces a minimum of 1. For
        // example, with duration 0 and route times 12 and 340, Maximum becomes 340.
        Timeline.Maximum = Math.Max(1, selected.Duration > 0 ? selected.Duration :
            selected.Players.SelectMany(p => p.Route).Select(p => p.Time).DefaultIfEmpty().Max());
        // A freshly selected replay starts at the end, showing every elimination and the full route.
        Timeline.Value = Timeline.Maximum;
        // The player matching the configured account is preferred. Otherwise the first player is
        // chosen, or none for an empty lobby.
        selectedPlayer = selected.Focus(settings.PlayerAccountId) ?? selected.Players.FirstOrDefault();
        Players.SelectedItem = roster.FirstOrDefault(row => row.Player == selectedPlayer);
        if (Players.SelectedItem is not null) Players.ScrollIntoView(Players.SelectedItem);
        DrawMap();
        LoadMatchArtwork(selected);
        SetStatus("Replay loaded · " + selected.FileName);
        if (scrollToTop)
        {
            // Layout of the newly visible replay can complete after this handler.
            await Dispatcher.Yield(DispatcherPriority.Background);
            // Conditions are rechecked after the yield because another selection or a shutdown may
            // have happened meanwhile.
            if (!closing && request == gameLoad && MatchTab.IsVisible) MatchScroll.ScrollToTop();
        }
    }

    /// <summary>
    /// Brings the window forward, refreshes the list and selects the row whose match id equals
    /// `id`. Setting null first guarantees a selection change even when an equal row was already
    /// selected. If no row matches, the selection stays cleared.
    /// </summary>
    private async void OpenImportedMatch(string id)
    {
        if (closing) return;
        fullscreen?.Close();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Show();
        Activate();
        await RefreshData();
        var row = (Games.ItemsSource as IEnumerable<GameRow>)?.FirstOrDefault(row => row.Match.Id == id);
        Games.SelectedItem = null;
        Games.SelectedItem = row;
        if (Games.SelectedItem is not null) Games.ScrollIntoView(Games.SelectedItem);
    }

    /// <summary>
    /// Async void adapter so the click event can await the update check.
    /// </summary>
    private async void CheckUpdateClick(object sender, RoutedEventArgs e) => await CheckForUpdates();

    private void AutoUpdateChanged(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        settings.AutoUpdate = AutoUpdateCheck.IsChecked == true;
        settings.Save();
    }

    private void StopPlayback()
    {
        playback.Stop();
        playbackClock.Stop();
        PlayButton.Content = "▶ Play";
    }

    /// <summary>
    /// Toggles playback. A timeline already at its end rewinds to Minimum first. The start position
    /// and a restarted stopwatch record where and when this run of playback began.
    /// </summary>
    private void PlayClick(object sender, RoutedEventArgs e)
    {
        if (playback.IsEnabled) { StopPlayback(); return; }
        if (selected is null) return;
        if (Timeline.Value >= Timeline.Maximum) Timeline.Value = Timeline.Minimum;
        playbackStart = Timeline.Value;
        playbackClock.Restart();
        playback.Start();
        PlayButton.Content = "Ⅱ Pause";
    }

    /// <summary>
    /// Marking the preview event handled keeps the mouse press from routing further, so the
    /// button's action runs instead of the list's own handling.
    /// </summary>
    private void ViewReplayPreview(object sender, MouseButtonEventArgs e) { e.Handled = true; ViewReplayClick(sender, e); }

    private void ViewReplayClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: GameRow row }) return;
        // Assigning an already selected item raises no SelectionChanged event, so the handler is
        // called directly with synthetic arguments to reload the replay.
        if (Games.SelectedItem == row) GameSelected(Games, new SelectionChangedEventArgs(Selector.SelectionChangedEvent, Array.Empty<object>(), new object[] { row }));
        else Games.SelectedItem = row;
    }

    private void RenamePreview(object sender, MouseButtonEventArgs e) { e.Handled = true; RenameClick(sender, e); }

    /// <summary>
    /// Shows a modal rename dialog. A failed db.Rename shows the error and leaves the dialog open
    /// for another try. The list is refreshed only when the rename succeeded and set DialogResult.
    /// </summary>
    private async void RenameClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: GameRow row }) return;
        var input = new TextBox { Text = row.Name, Margin = new Thickness(16), MinWidth = 340 };
        var save = new Button { Content = "SAVE NAME", Margin = new Thickness(16), IsDefault = true };
        var content = new StackPanel();
        content.Children.Add(input);
        content.Children.Add(save);
        var dialog = new Window { Title = "Rename replay", Owner = this, Width = 440, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = ColorBrush("#160A2C"), Content = content, ResizeMode = ResizeMode.NoResize };
        dialog.Loaded += (_, _) => { input.Focus(); input.SelectAll(); };
        save.Click += (_, _) =>
        {
            try
            {
                db.Rename(row.Match.Id, input.Text);
                dialog.DialogResult = true;
            }
            catch (Exception error) { MessageBox.Show(dialog, error.Message); }
        };
        if (dialog.ShowDialog() == true) await RefreshData();
    }

    /// <summary>
    /// `checkingUpdate` prevents overlapping checks and is reset in finally. A prepared update is
    /// reused while its folder still holds the executable, so no new check runs. Otherwise a new
    /// check reports progress through Dispatcher.Invoke, because the callback may arrive off the UI
    /// thread, and `lifetime.Token` can cancel it.
    /// </summary>
    private async Task CheckForUpdates()
    {
        if (Standalone) return;
        if (checkingUpdate || closing) return;
        checkingUpdate = true;
        try
        {
            var prepared = pendingUpdate;
            if (prepared is null || !File.Exists(Path.Combine(prepared.Directory, "FNReplayStats.exe")))
            {
                prepared = await new DesktopUpdater(null).CheckAndPrepare(Settings.DataFolder, message => Dispatcher.Invoke(() =>
                {
                    if (!closing) UpdateStatus.Text = message;
                }), lifetime.Token);
            }
            if (prepared is null || closing) return;
            pendingUpdate = prepared;
            // When the prompt is declined, `pendingUpdate` is kept, so the next check can go
            // straight to the prompt.
            if (! new UpdateInstallPrompt(this, prepared.Version).ShowDialog().GetValueOrDefault())
            {
                UpdateStatus.Text = "Version " + prepared.Version.ToString(3) + " is ready. Use Check and install update when you are ready to restart.";
                return;
            }
            if (closing) return;
            UpdateStatus.Text = "Installing update and restarting…";
            // Settings are saved before the installer is launched and the window closes, so
            // nothing is lost when the app restarts.
            settings.Save();
            DesktopUpdater.LaunchInstaller(prepared, Settings.DataFolder);
            Close();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { if (!closing) UpdateStatus.Text = "Update check unavailable: " + error.Message; }
        finally { checkingUpdate = false; }
    }

    /// <summary>
    /// Counts final eliminations by the owner, excluding the owner's own death, and classifies each
    /// victim by looking up their id in the roster. Victims not found in the roster count as
    /// Unknown, and with no owner every count is 0. For example, owner kills of one human, one bot
    /// and one unlisted id give (1, 1, 0, 1).
    /// </summary>
    private static (int Players, int Bots, int Npcs, int Unknown) PersonalEliminationCounts(Match match)
    {
        var owner = match.Players.FirstOrDefault(p => p.Owner);
        var victims = match.Eliminations.Where(e => Analytics.Final(e) && owner?.Id is { } ownerId && e.KillerId == ownerId && e.VictimId != ownerId)
            .Select(e => match.Players.FirstOrDefault(p => p.Id is not null && p.Id == e.VictimId)).ToList();
        return (victims.Count(p => p is not null && !p.Bot && !p.Npc), victims.Count(p => p is not null && p.Bot && !p.Npc),
            victims.Count(p => p?.Npc == true), victims.Count(p => p is null));
    }

    /// <summary>
    /// GameSelected passes counts it has already computed so the eliminations are not scanned
    /// twice. Tile order matters because the tooltip and chest details are attached to
    /// `Children[^1]`, the tile just added. Accuracy is a fraction, so 0.4567 shows as "45.67%".
    /// </summary>
    private void RenderPersonalStats(Match match, (int Players, int Bots, int Npcs, int Unknown)? eliminationCounts = null)
    {
        PersonalTiles.Children.Clear();
        var personal = match.Personal;
        PersonalMetric("ACCURACY", match.Accuracy is { } accuracy ? $"{accuracy * 100:0.00}%" : null, "bullseye", "#35E6FF");
        PersonalMetric("ELIMINATIONS", match.Kills, "skull-crossbones", "#39FF8A");
        PersonalMetric("CHESTS", match.ChestsTotal, "treasure-chest", "#FFE93E");
        if (match.ChestCounts is not null) ((FrameworkElement)PersonalTiles.Children[^1]).ToolTip = ChestTracking.Describe(match.ChestCounts);
        if (match.ChestCounts is not null)
            foreach (var type in match.ChestCounts)
            {
                PersonalMetric(type.Type.ToUpperInvariant(), type.Total, "treasure-chest", "#FFE93E");
                ((MetricCard)PersonalTiles.Children[^1]).Detail = $"({type.Opened:N0} opened, {type.Destroyed:N0} destroyed)";
            }
        var (players, bots, npcs, unknown) = eliminationCounts ?? PersonalEliminationCounts(match);
        PersonalMetric("ELIMS · PLAYERS", players, "user", "#35E6FF");
        PersonalMetric("ELIMS · BOTS / AI", bots, "robot", "#FF2EA6");
        PersonalMetric("ELIMS · NPCs", npcs, "ghost", "#FFE93E");
        PersonalMetric("ELIMS · UNCLASSIFIED", unknown, "circle-question", "#B0A4C9");
        PersonalMetric("ASSISTS", personal?.Assists, "handshake", "#35E6FF");
        PersonalMetric("REVIVES", personal?.Revives, "heart-pulse", "#39FF8A");
        PersonalMetric("DAMAGE TAKEN", match.DamageTaken, "shield-halved", "#35E6FF");
        PersonalMetric("DAMAGE TO PLAYERS", match.Damage, "gun", "#35E6FF");
        PersonalMetric("DAMAGE TO STRUCTURES", personal?.StructureDamage, "hammer", "#35E6FF");
        PersonalMetric("WEAPON DAMAGE", personal?.WeaponDamage, "gun", "#35E6FF");
        PersonalMetric("OTHER DAMAGE", personal?.OtherDamage, "bomb", "#35E6FF");
        PersonalMetric("MATERIALS GATHERED", personal?.MaterialsGathered, "tree", "#35E6FF");
        PersonalMetric("MATERIALS USED", personal?.MaterialsUsed, "hammer", "#35E6FF");
        PersonalMetric("DISTANCE TRAVELED", personal is null ? null : $"{personal.TraveledMeters:N0} m", "route", "#35E6FF");
    }

    /// <summary>
    /// Caches portraits by path. The whole cache is cleared once it holds more than 256 entries, so
    /// memory stays bounded, and it can briefly reach 257. Load failures return null and are not
    /// cached, so the load is retried on the next request.
    /// </summary>
    private BitmapImage? Portrait(string? path)
    {
        if (path is null) return null;
        if (portraits.TryGetValue(path, out var portrait)) return portrait;
        if (!DataPack.Exists(path)) return null;
        try
        {
            portrait = AssetImages.Load(path, 96);
            if (portraits.Count > 256) portraits.Clear();
            return portraits[path] = portrait;
        }
        catch (IOException) { return null; }
        catch (NotSupportedException) { return null; }
    }
}
