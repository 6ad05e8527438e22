/*
 * Drives the match explorer part of the main window. It keeps the map card square and shows the
 * focused player's inventory and recent item transfers at a replay time. It also handles roster
 * selection and moves the same explorer grid into a full-screen overlay window and back. Bundled
 * map artwork is loaded for a match's patch and playlist. Most handlers finish by calling DrawMap,
 * so shared fields such as selected, selectedPlayer and matchArtwork decide what is redrawn.
 */
#nullable disable
namespace FNReplayStats;

using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Linq;

public partial class MainWindow : Window {
    void MapAreaChanged(object sender, SizeChangedEventArgs e) {
        if (sender is Grid grid && grid.Children[0] is Border card) {
            // The card takes the smaller of the two sides, never below zero, so a 900×600 area
            // gives a 600×600 card.
            var side = Math.Max(0, Math.Min(e.NewSize.Width, e.NewSize.Height));
            card.Width = side; card.Height = side;
        }
    }
    // ── Inventory and shared interface evidence ──────────────────
    void RenderInventory(double time) {
        if (selected == null) return;
        // The owning participant can be null when the configured account ID matches no one; the
        // status checks below report that case.
        var owningParticipant = selected.Focus(settings.PlayerAccountId);
        InventorySection.Visibility = InventoryProjection.VisibleFor(
            selected, settings.PlayerAccountId, selectedPlayer)
            ? Visibility.Visible : Visibility.Collapsed;
        // Both card lists are cleared when hidden so cards from an earlier match or time do not
        // linger.
        if (InventorySection.Visibility != Visibility.Visible) {
            InventoryCards.Children.Clear();
            TransferCards.Children.Clear();
            return;
        }
        TransferCards.Children.Clear();
        // Keeps the five most recent transfers up to the given time, listed newest first.
        var transfers = TransfersSoFar(selected.ItemTransfers, owningParticipant, time)
            .TakeLast(5).Reverse().ToList();
        TransferStatus.Text = transfers.Count == 0 ? "No confirmed pickup/drop events recorded by this time."
            : "Confirmed world-item events · may be incomplete";
        foreach (var transfer in transfers) {
            // The timestamp is clamped at zero, and " ×n" is appended only when the transfer
            // carries a count.
            TransferCards.Children.Add(new TextBlock {
                Text = $"{TimeSpan.FromSeconds(Math.Max(0, transfer.Time)):mm\\:ss} · {transfer.Action} · {catalog.Name("weapon", transfer.ItemId)}{(transfer.Count is { } n ? $" ×{n}" : "")}",
                FontSize = 11, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 7, 0, 0), ToolTip = $"{transfer.Action} · {catalog.Name("weapon", transfer.ItemId)}\n{transfer.ItemId}"
            });
        }
        var frame = FramesSoFar(selected.Inventory, owningParticipant, time).LastOrDefault();
        InventoryCards.Children.Clear();
        // A latest frame with no Evidence counts as recorded inventory; a reconstructed frame or
        // no frame at all gets the reconstructed wording.
        InventoryStatus.Text = frame != null && frame.Evidence == null ? "Recorded inventory + observed changes"
            : "Reconstructed from observations · slot order and contents may be incomplete";
        var slots = InventoryProjection.ForAccount(
            selected, settings.PlayerAccountId, time);
        // These checks overwrite the status in priority order: unidentified player, then no
        // observations at all for that player, then none yet at this time.
        if (owningParticipant is null)
            InventoryStatus.Text = "Player not identified · check your Epic account ID in Settings.";
        else if (!FramesOf(selected.Inventory, owningParticipant).Any()
              && !TransfersOf(selected.ItemTransfers, owningParticipant).Any())
            InventoryStatus.Text = "No inventory observations recorded for your player.";
        else if (frame is null && transfers.Count == 0) InventoryStatus.Text = "No inventory observations yet at this replay time.";
        // For a reconstructed frame the first item is taken as the active one; if no projected
        // slot is marked active, its name is appended to the status.
        if (frame?.Evidence != null) {
            var active = frame.Items.FirstOrDefault();
            if (active != null && slots.All(s => !s.Active))
                InventoryStatus.Text += " · active item not located in observed slots: "
                    + catalog.Name("weapon", active.ItemId);
        }
        foreach (var slot in slots)
            AddInventoryCard(slot);
    }
    void RosterSelected(object sender, SelectionChangedEventArgs e) {
        if (Players.SelectedItem is RosterEntry entry) {
            selectedPlayer = entry.Player;
            // Adding to the list needs a human, non-NPC entry whose account ID normalizes to a
            // value.
            AddToListButton.IsEnabled = !entry.Player.Bot && !entry.Player.Npc && PlayerIdentity.Normalize(entry.AccountId) is not null;
            AddToListButton.ToolTip = AddToListButton.IsEnabled ? $"Add {entry.Name} using their Epic account ID" : "A recorded human player's Epic account ID is required";
            DrawMap();
        }
    }
    void FeedColumn(object sender, DataGridAutoGeneratingColumnEventArgs e) {
        if (e.PropertyName == "Evidence") e.Cancel = true;
    }
    void WindowKeyDown(object sender, KeyEventArgs e) {
        // Escape only acts while the overlay is open, and F11 only opens it once a match is
        // selected.
        if (e.Key == Key.Escape && fullscreen != null) { fullscreen.Close(); e.Handled = true; return; }
        if (e.Key == Key.F11 && selected != null) { ToggleFullscreen(this, new RoutedEventArgs()); e.Handled = true; }
    }
    void ToggleFullscreen(object sender, RoutedEventArgs e) {
        if (fullscreen != null) { fullscreen.Close(); return; }
        if (selected == null) return;
        // Keep one UI tree: exiting full screen puts this same Grid back in its slot.
        ExplorerSlot.Content = null;
        // A NaN height means Auto, so the grid fills the overlay; the Closed handler restores the
        // fixed 740.
        ExplorerLayout.Height = double.NaN;
        FullscreenButton.Content = "⛶ Exit full screen";
        var overlay = new Window { Title = "FNReplayStats · Match Explorer", Owner = this,
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            Background = ColorBrush("#0A0420"), Foreground = ColorBrush("#EEE9FF"), FontFamily = FontFamily,
            Icon = Icon, ShowInTaskbar = false, Left = Left, Top = Top, Width = ActualWidth, Height = ActualHeight,
            Content = ExplorerLayout, Padding = new Thickness(18) };
        fullscreen = overlay;
        overlay.PreviewKeyDown += (_, key) => {
            if (key.Key is Key.Escape or Key.F11) { overlay.Close(); key.Handled = true; }
        };
        // Closing restores the grid to its slot and clears fullscreen last, so the next toggle
        // builds a new overlay.
        overlay.Closed += (_, _) => {
            overlay.Content = null;
            ExplorerLayout.Height = 740;
            ExplorerSlot.Content = ExplorerLayout;
            FullscreenButton.Content = "⛶ Full screen";
            fullscreen = null;
        };
        overlay.Show();
        // The overlay opens at the main window's bounds and is then maximized, which puts it on
        // that window's screen.
        overlay.WindowState = WindowState.Maximized;
        overlay.Activate();
    }
    /// <summary>
    /// A configured mode other than blank or "auto" wins outright, and configured must not be null
    /// because Trim is called on it. The checks run in order. "Respawn_Alt_MiniMobile", or a name
    /// with both Respawn and Rumble, maps to br before the Reload or Creative rejection. An OG
    /// token maps to og. Anything else needs "BR" or a team-size token, so "Playlist_DefaultSolo"
    /// maps to br and "Playlist_ReloadOG" maps to null.
    /// </summary>
    public static string ResolveMapMode(string playlist, string configured) {
        configured = configured.Trim().ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(configured) && configured != "auto") return configured;
        if (playlist.Contains("Respawn_Alt_MiniMobile", StringComparison.OrdinalIgnoreCase)
            || (playlist.Contains("Respawn", StringComparison.OrdinalIgnoreCase)
                && playlist.Contains("Rumble", StringComparison.OrdinalIgnoreCase))) return "br";
        if (playlist.Contains("Reload", StringComparison.OrdinalIgnoreCase)
            || playlist.Contains("Creative", StringComparison.OrdinalIgnoreCase) || playlist == "Unknown") return null;
        if (System.Text.RegularExpressions.Regex.IsMatch(
            playlist, "(?:^|_)OG(?:_|$)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return "og";
        if (!playlist.Contains("BR", StringComparison.OrdinalIgnoreCase)
            && !System.Text.RegularExpressions.Regex.IsMatch(
                playlist, "(?:^|_)(?:Default)?(?:Solo|Duo|Trio|Squad)s?(?:_|$)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return null;
        return "br";
    }
    void BrowseReplayFolder(object sender, RoutedEventArgs e) => BrowseFolder(FolderBox, "Select replay folder");
    void BrowseArchiveFolder(object sender, RoutedEventArgs e) => BrowseFolder(ArchiveBox, "Select archive folder");
    void BrowseFolder(TextBox box, string title) {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = false };
        var current = Settings.Expand(box.Text);
        if (Directory.Exists(current)) dialog.InitialDirectory = current;
        if (dialog.ShowDialog(this) == true) box.Text = dialog.FolderName;
    }
    async Task LoadMatchArtwork(Match match) {
        // Any earlier artwork load is cancelled, and this load's token is kept locally so later
        // checks refer only to this request.
        mapLoad?.Cancel(); mapLoad = new CancellationTokenSource(); var cancellation = mapLoad.Token;
        var version = ReplayVersion.Parse(match.Branch);
        var mode = ResolveMapMode(match.Mode, settings.MapModeOverride);
        if (version == null || mode == null) {
            MapDownloadStatus.Text = "No bundled island can be matched reliably to this replay's patch and playlist.";
            return;
        }
        MapDownloadStatus.Text = $"Loading archive map {version} · {mode}…";
        try {
            var artwork = await mapArchive.GetAsync(version, mode, false, cancellation);
            cancellation.ThrowIfCancellationRequested();
            // The result is dropped if the window is closing or another match was selected while
            // the load was awaited.
            if (closing || selected != match) return;
            matchArtwork = artwork;
            // The label counts as calibrated if the artwork has a camera frame, or if for br the
            // catalog has a map entry with a positive Size for this branch.
            MapDownloadStatus.Text = artwork.Frame != null || (mode == "br"
                && catalog.Find("map", match.Branch)?.Size is > 0)
                ? $"Bundled map {version} · {mode}"
                : "Bundled map artwork has no camera calibration; coordinate overlays are hidden.";
            DrawMap();
        } catch (OperationCanceledException) { }
        catch (Exception ex) {
            // The error is shown only while this load is still relevant.
            if (!closing && !cancellation.IsCancellationRequested && selected == match) MapDownloadStatus.Text = $"{ex.Message} Using the coordinate map or configured local artwork.";
        }
    }
    static BitmapImage LoadBitmap(string path) => AssetImages.Load(path);
    void MapChanged(object sender, RoutedEventArgs e) {
        // Dragging the timeline during playback rebases the playback start to the new position and
        // restarts the clock. The advancingPlayback flag keeps changes made by playback itself
        // from doing this.
        if (sender == Timeline && playback.IsEnabled && !advancingPlayback) {
            playbackStart = Timeline.Value;
            playbackClock.Restart();
        }
        DrawMap();
    }
}
