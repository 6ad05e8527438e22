/*
 * Draws the map for the selected player at the timeline position, and runs the player-list panels:
 * lists, their members, and the stored replays that contain a member. DrawMap rebuilds the whole
 * canvas on each call. It first sets a coordinate frame and a background image or grid, then adds
 * the safe zones, the route, the landing, the eliminations and the bus, all placed through
 * MapPoint. SaveSettings applies the settings form, restarts the folder monitor and then redraws.
 * The list handlers share the request counters and the loadingLists and loadingListDetails flags,
 * so results from superseded loads are dropped and programmatic selection changes don't count as
 * user actions.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace FNReplayStats;

public partial class MainWindow : Window
{
    void DrawMap()
    {
        // Nothing is drawn until a match and a player are selected and the canvas exists.
        if (!ready || selected == null || MapCanvas == null || selectedPlayer is not { } player) return;
        SelectedPlayerName.Text = player.Name;
        // The vitals HUD shows only when InventoryProjection allows it for this player and
        // account; otherwise it gets an empty frame.
        PlayerVitalsHud.Visibility = InventoryProjection.VisibleFor(selected, settings.PlayerAccountId, player)
            ? Visibility.Visible : Visibility.Collapsed;
        PlayerVitalsHud.Set(PlayerVitalsHud.Visibility == Visibility.Visible
            ? VitalProjection.At(selected, player.Id, Timeline.Value)
            : new VitalFrame(0, null, null, null, null, null, null, null, false));
        // Every element is rebuilt from scratch, so each call must re-add the image or grid before
        // the overlays.
        MapCanvas.Children.Clear();
        var map = catalog.Find("map", selected.Branch);
        double size = map?.Size ?? 0, centerX = map?.CenterX ?? 0, centerY = map?.CenterY ?? 0;
        // The fallback frame is computed only while the field is null and then kept for later
        // calls.
        if (fallbackFrame == null)
        {
            if (size <= 0)
            {
                // With no catalog size, the frame comes from the bounding box of every route
                // sample and every positioned elimination. For example, X from 0 to 20000 and Y
                // from 0 to 8000 gives centre (10000, 4000) and size max(10000, 20000×1.15) =
                // 23000.
                var points = selected.Players.SelectMany(p => p.Route.Select(r => r.Position))
                    .Concat(selected.Eliminations.Where(e => e.Position is not null).Select(e => e.Position)).ToList();
                // With no points, the defaults give a ±100000 box, so the size is 230000.
                var minX = points.Select(p => p.X).DefaultIfEmpty(-100000).Min();
                var maxX = points.Select(p => p.X).DefaultIfEmpty(100000).Max();
                var minY = points.Select(p => p.Y).DefaultIfEmpty(-100000).Min();
                var maxY = points.Select(p => p.Y).DefaultIfEmpty(100000).Max();
                centerX = (minX + maxX) / 2; centerY = (minY + maxY) / 2;
                size = Math.Max(10000, Math.Max(maxX - minX, maxY - minY) * 1.15);
            }
            fallbackFrame = new(size, size, centerX, centerY, 0, true);
        }
        // A calibrated frame from the match artwork takes precedence over the fallback.
        var frame = matchArtwork?.Frame ?? fallbackFrame;
        var imageDrawn = false;
        // Overlays need a coordinate mapping: either the artwork has a frame, or it is a "br"
        // artwork and the catalog map has a size.
        var coordinateMapVisible = matchArtwork?.Frame != null ||
                                     (matchArtwork?.Mode == "br" && map?.Size > 0);
        if (matchArtwork != null)
        {
            try
            {
                if (!mapBitmaps.TryGetValue(matchArtwork.ImagePath, out var source))
                {
                    source = LoadBitmap(matchArtwork.ImagePath);
                    // The cache is emptied whenever it already holds more than three images, so it
                    // never holds more than four.
                    if (mapBitmaps.Count > 3) mapBitmaps.Clear();
                    mapBitmaps[matchArtwork.ImagePath] = source;
                }
                MapCanvas.Children.Add(new Image
                {
                    Source = source,
                    Width = 700, Height = 700, Stretch = Stretch.Uniform
                });
                imageDrawn = true;
            }
            catch (Exception ex) { MapDownloadStatus.Text = "Cached map: " + ex.Message; }
        }
        // The local image folder is tried only when no artwork was drawn, the catalog map has a
        // size, and the resolved mode is "br".
        if (!imageDrawn && map is { Size: > 0 } && ResolveMapMode(selected.Mode, settings.MapModeOverride) == "br" &&
            !string.IsNullOrWhiteSpace(settings.MapImageFolder))
        {
            var path = System.IO.Path.Combine(Settings.Expand(settings.MapImageFolder), System.IO.Path.GetFileName(map.Image));
            if (File.Exists(path))
            {
                try
                {
                    var image = new BitmapImage();
                    // OnLoad reads the whole file during EndInit, so the image does not depend on
                    // the file staying readable afterwards.
                    image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad;
                    image.UriSource = new Uri(path); image.EndInit();
                    MapCanvas.Children.Add(new Image { Source = image, Width = 700, Height = 700, Stretch = Stretch.Uniform });
                    imageDrawn = true;
                }
                catch (Exception ex) { SetStatus("Map image: " + ex.Message); }
            }
        }
        if (!imageDrawn)
            for (int i = 0; i <= 10; i++)
            {
                double v = i * 70;
                MapCanvas.Children.Add(new Line { X1 = v, Y1 = 0, X2 = v, Y2 = 700, Stroke = ColorBrush("#302F2451") });
                MapCanvas.Children.Add(new Line { X1 = 0, Y1 = v, X2 = 700, Y2 = v, Stroke = ColorBrush("#302F2451") });
            }
        MapCaption.Text = (imageDrawn ? "Calibrated island map" : "World-coordinate map (no matching island image)") +
            " · " + player.Name + " · cyan route / green landing / lime own eliminations / pink other eliminations / violet safe zones. Coordinates in Unreal centimetres. Missing samples are not reconstructed.";
        double time = Timeline.Value;
        TimeLabel.Text = TimeSpan.FromSeconds(Math.Max(0, time)).ToString(@"mm\:ss");
        RenderInventory(time);
        // Artwork without calibration is shown alone. Inventory has already been rendered, but
        // every positioned overlay is skipped.
        if (imageDrawn && matchArtwork != null && !coordinateMapVisible)
        {
            MapCaption.Text = "Map artwork only · coordinate calibration unavailable · overlays hidden";
            return;
        }
        if (ShowStorms.IsChecked == true)
            foreach (var storm in StormsSoFar(selected.Storms, time))
            {
                var center = MapPoint(frame, storm.Center);
                // The world radius is scaled to canvas pixels per axis. For example, a radius of
                // 5000 in a 230000-wide frame gives about 15.2 px. An infinite or non-positive
                // result, such as from a zero-width frame, skips the circle.
                double px = storm.Radius / frame.Width * 700, py = storm.Radius / frame.Height * 700;
                if (!double.IsFinite(px) || px <= 0) continue;
                var circle = new Ellipse { Width = px * 2, Height = py * 2, Stroke = Brushes.MediumPurple, StrokeThickness = 2, Fill = new SolidColorBrush(Color.FromArgb(15, 175, 100, 255)), ToolTip = $"Safe zone · {storm.Start:0}–{storm.End:0}s" };
                // Canvas positions are top-left corners, so the centre is shifted by the radius.
                Canvas.SetLeft(circle, center.X - px); Canvas.SetTop(circle, center.Y - py);
                MapCanvas.Children.Add(circle);
            }
        // Only samples at or before the timeline position are drawn, so the route grows as the
        // timeline moves.
        var route = player.Route.Where(r => r.Time <= time).ToList();
        if (route.Count > 1)
        {
            // Thins long routes by keeping every step-th sample. For example, 12000 samples give
            // step 2, which keeps 6000 points.
            int step = Math.Max(1, route.Count / 5000);
            MapCanvas.Children.Add(new Polyline { Stroke = Brushes.Turquoise, StrokeThickness = 2.5, Points = new(route.Where((_, i) => i % step == 0).Select(r => MapPoint(frame, r.Position))) });
        }
        if (player.Landing is { } landing && landing.Time <= time) AddMapDot(frame, landing.Position, Brushes.LimeGreen, "First grounded sample after skydiving (landing estimate)", 7);
        // The portrait marks the last sample at or before the current time.
        if (route.Count > 0) AddMapPortrait(frame, route[^1].Position, player, Brushes.Turquoise, player.Name, 36);
        var owner = selected.Players.FirstOrDefault(p => p.Owner);
        foreach (var elimination in selected.Eliminations.Where(e => e.Position is not null && e.Time <= time))
        {
            // An elimination counts as own only when an owner player exists with an Id equal to
            // the killer's Id.
            bool own = owner?.Id is int id && elimination.KillerId == id;
            if (own ? ShowOwnKills.IsChecked != true : ShowOtherKills.IsChecked != true) continue;
            var victim = selected.Players.FirstOrDefault(p => p.Id != null && p.Id == elimination.VictimId);
            // Eliminations that are not own ones are drawn only if Analytics.OtherHumanElimination
            // accepts them. The victim may be null when no roster Id matches.
            if (own || Analytics.OtherHumanElimination(selected, elimination))
                AddMapPortrait(frame, elimination.Position, victim, own ? Brushes.LimeGreen : Brushes.HotPink, $"{elimination.Killer} → {elimination.Victim} · {catalog.WeaponName(elimination)} · {elimination.Time:0}s", 26);
        }
        if (ShowBus.IsChecked == true)
            foreach (var flight in selected.BusFlights)
            {
                // Progress is the elapsed fraction of the flight. Max(1, …) keeps a zero or
                // negative duration from dividing by zero. A null overlay means nothing is drawn
                // for this flight.
                var overlay = BusOverlay.Create(MapPoint(frame, flight.Start), MapPoint(frame, flight.End),
                    (time - flight.StartTime) / Math.Max(1, flight.EndTime - flight.StartTime), 700, 60);
                if (overlay == null) continue;
                MapCanvas.Children.Add(new Line { X1 = overlay.Start.X, Y1 = overlay.Start.Y, X2 = overlay.End.X, Y2 = overlay.End.Y, Stroke = Brushes.Gold, StrokeThickness = 1.5, StrokeDashArray = new() { 5, 5 } });
                // heading is a unit vector along the path and side is perpendicular to it. Each
                // chevron at 30% and 60% has two arms reaching 7 px back and 5 px to each side.
                var heading = overlay.End - overlay.Start; heading.Normalize();
                var side = new Vector(-heading.Y, heading.X);
                foreach (double fraction in new[] { .3, .6 })
                {
                    var point = overlay.Start + (overlay.End - overlay.Start) * fraction;
                    MapCanvas.Children.Add(new Polyline
                    {
                        Points = new() { point - heading * 7 + side * 5, point, point - heading * 7 - side * 5 },
                        Stroke = Brushes.Gold, StrokeThickness = 2
                    });
                }
                var busGrid = new Grid { Width = 38, Height = 38, ToolTip = "Recorded battle-bus direction · position clamped inside the map" };
                busGrid.Children.Add(new Ellipse { Fill = Brushes.Gold, Stroke = Brushes.White, StrokeThickness = 1 });
                busGrid.Children.Add(new Image
                {
                    Source = Portrait(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "schoolbus.png")),
                    Width = 30, Height = 30, RenderTransformOrigin = new(.5, .5),
                    RenderTransform = new RotateTransform(overlay.Heading)
                });
                // Offsets by half of the 38 px grid so the bus icon is centred on its point.
                Canvas.SetLeft(busGrid, overlay.Bus.X - 19); Canvas.SetTop(busGrid, overlay.Bus.Y - 19);
                MapCanvas.Children.Add(busGrid);
            }
        // The message depends on samples up to the current time, so it also appears before a
        // player's first sample.
        if (route.Count == 0)
        {
            var missing = new TextBlock { Text = "No movement samples recorded for this player", Foreground = Brushes.White, FontSize = 19 };
            Canvas.SetLeft(missing, 35); Canvas.SetTop(missing, 35);
            MapCanvas.Children.Add(missing);
        }
    }

    async void SaveSettings(object sender, RoutedEventArgs e)
    {
        // Ignored until the window has finished initialising.
        if (!ready) return;
        try
        {
            var watchPath = Settings.Expand(FolderBox.Text);
            var archivePath = Settings.Expand(ArchiveBox.Text);
            // The paths are compared without trailing backslashes and ignoring case, so
            // "C:\Replays\" and "C:\replays" count as the same folder.
            if (ArchiveCheck.IsChecked == true && string.Equals(watchPath.TrimEnd('\\'), archivePath.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Archive folder must differ from the watch folder.");
            if (ArchiveCheck.IsChecked == true) Directory.CreateDirectory(archivePath);
            var nextArchive = new BundledMapArchive();
            // The old monitor is disposed before ConfigureMonitor creates a new one. The pending
            // map load is cancelled and the artwork is cleared so that no stale image from the old
            // archive is used.
            if (monitor != null) await monitor.DisposeAsync();
            mapLoad?.Cancel(); matchArtwork = null; mapArchive = nextArchive;
            settings.ImportNotifications = ImportNoticeCheck.IsChecked == true;
            // Turning notifications off also discards any already queued.
            if (!settings.ImportNotifications) notifications.Clear();
            settings.AutoUpdate = AutoUpdateCheck.IsChecked == true;
            settings.ReplayFolder = FolderBox.Text.Trim(); settings.ArchiveFolder = ArchiveBox.Text.Trim();
            settings.ArchiveEnabled = ArchiveCheck.IsChecked == true; settings.PlayerAccountId = AccountBox.Text.Trim();
            settings.Save();
            // Settings are saved before the monitor, the data and the map are rebuilt from them,
            // and the artwork is reloaded last for the current match. Any exception goes to a
            // message box, and the steps already done stay applied.
            ConfigureMonitor(); await RefreshData(); DrawMap(); SetStatus("Settings saved");
            if (selected != null) LoadMatchArtwork(selected);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "Settings could not be saved"); }
    }

    async Task RefreshPlayerLists(long? select = null)
    {
        // An explicit id, such as a just-created list, wins over the current selection.
        var selectedId = select ?? (ListsGrid.SelectedItem as PlayerList)?.Id;
        var lists = await Task.Run(db.PlayerLists);
        if (closing) return;
        // loadingLists makes ListSelected ignore the selection changes caused by swapping
        // ItemsSource. The members are then loaded exactly once below.
        loadingLists = true;
        try
        {
            ListsGrid.ItemsSource = lists;
            // Falls back to the first list when the previous one is gone. An empty collection
            // leaves the selection null.
            ListsGrid.SelectedItem = lists.FirstOrDefault(l => l.Id == selectedId) ?? lists.FirstOrDefault();
        }
        finally { loadingLists = false; }
        ListsHint.Text = lists.Count == 0 ? "Create your first list, then add players from a match roster."
            : $"{lists.Count} lists · select a list to view its members";
        await LoadListMembers();
    }

    async void ListSelected(object sender, SelectionChangedEventArgs e)
    {
        if (!loadingLists) await LoadListMembers();
    }

    async Task LoadListMembers()
    {
        // The member selection is captured before the grid is cleared so it can be restored after
        // the reload.
        var selectedAccount = (MembersGrid.SelectedItem as ListMember)?.AccountId;
        // Each call takes a new request number so that an older, slower member load is discarded
        // at the check below. Bumping memberRequest also invalidates any replay search still
        // running.
        var request = ++listRequest;
        ++memberRequest;
        MemberReplaysGrid.ItemsSource = null;
        MembersGrid.ItemsSource = null;
        RemoveMemberButton.IsEnabled = false;
        MemberReplaysHeading.Text = "REPLAYS WITH THIS PLAYER";
        MemberReplaysHint.Text = "Select a member to find their replays in your library.";
        if (ListsGrid.SelectedItem is not PlayerList list)
        {
            DeleteListButton.IsEnabled = false;
            ListNotifyCheck.IsEnabled = false;
            // loadingListDetails stops ListNotifyChanged from saving this programmatic checkbox
            // change.
            loadingListDetails = true;
            try { ListNotifyCheck.IsChecked = false; }
            finally { loadingListDetails = false; }
            MembersHeading.Text = "MEMBERS";
            MembersHint.Text = "Create a list, then add players from a replay's roster.";
            return;
        }
        DeleteListButton.IsEnabled = true;
        ListNotifyCheck.IsEnabled = true;
        loadingListDetails = true;
        try { ListNotifyCheck.IsChecked = list.Notify; }
        finally { loadingListDetails = false; }
        MembersHeading.Text = list.Name ?? "MEMBERS";
        MembersHint.Text = "Loading members…";
        var members = await Task.Run(() => db.ListMembers(list.Id));
        // Results are dropped if the window is closing or another load has started since.
        if (closing || request != listRequest) return;
        MembersGrid.ItemsSource = members;
        MembersHint.Text = $"{members.Count} members · select a name to see matching replays";
        // Restores the previous member by account id. This raises ListMemberSelected, which starts
        // a new replay search.
        if (selectedAccount != null)
            MembersGrid.SelectedItem = members.FirstOrDefault(m => m.AccountId == selectedAccount);
    }

    async void ListMemberSelected(object sender, SelectionChangedEventArgs e)
    {
        // Same pattern as the list loads: only the latest selection's search results are shown.
        var request = ++memberRequest;
        RemoveMemberButton.IsEnabled = MembersGrid.SelectedItem is ListMember;
        MemberReplaysGrid.ItemsSource = null;
        if (MembersGrid.SelectedItem is not ListMember member) return;
        MemberReplaysHeading.Text = "REPLAYS WITH " + member.Name.ToUpperInvariant();
        MemberReplaysHint.Text = "Searching your replay library…";
        var matches = await MemberReplaysAsync(member);
        if (closing || request != memberRequest) return;
        MemberReplaysGrid.ItemsSource = matches;
        MemberReplaysHint.Text = matches.Count == 0
            ? "No stored replays contain this Epic account ID yet."
            : $"{matches.Count} replays · select a replay to open the match";
    }

    void MemberReplaySelected(object sender, SelectionChangedEventArgs e)
    {
        // Opens the match behind the clicked replay row.
        if (MemberReplaysGrid.SelectedItem is MemberReplay item) OpenImportedMatch(item.Match.Id);
    }

    /// <summary>Offers the lists, and a new one, for the selected roster player.</summary>
    async void AddToListClick(object sender, RoutedEventArgs e)
    {
        // The menu is built fresh on each click, so it reflects lists created since the last time.
        if (Players.SelectedItem is not RosterEntry row) return;
        var menu = new ContextMenu { PlacementTarget = AddToListButton };
        var create = new MenuItem { Header = "New list…" };
        create.Click += (_, _) => AddToNewList(row);
        menu.Items.Add(create);
        foreach (var list in await Task.Run(db.PlayerLists))
        {
            var item = new MenuItem { Header = list.Name };
            item.Click += (_, _) => AddToList(row, list);
            menu.Items.Add(item);
        }
        AddToListButton.ContextMenu = menu;
        menu.IsOpen = true;
    }

    async void ListNotifyChanged(object sender, RoutedEventArgs e)
    {
        // Changes made while a list's details load are not the user's.
        if (loadingListDetails || ListsGrid.SelectedItem is not PlayerList list) return;
        // The change is stored first, then the lists are reloaded so their Notify values match the
        // database.
        db.SetPlayerListNotifications(list.Id, ListNotifyCheck.IsChecked == true);
        await RefreshPlayerLists();
    }

    async void DeleteListClick(object sender, RoutedEventArgs e)
    {
        // Nothing is deleted unless the user confirms with Yes.
        if (ListsGrid.SelectedItem is not PlayerList list ||
            MessageBox.Show(this, $"Delete the list {list.Name} and its members?", "Delete list", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        db.DeletePlayerList(list.Id);
        await RefreshPlayerLists();
    }

    async void RemoveMemberClick(object sender, RoutedEventArgs e)
    {
        if (ListsGrid.SelectedItem is not PlayerList list || MembersGrid.SelectedItem is not ListMember member) return;
        db.RemoveListMember(list.Id, member.AccountId);
        // A full refresh reloads the members while keeping the same list selected.
        await RefreshPlayerLists();
    }

    async void NewListClick(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        // CreateListDialog yields an id only when a list was created, and the refresh then selects
        // that new list.
        if (CreateListDialog() is long id) await RefreshPlayerLists(id);
    }

}
