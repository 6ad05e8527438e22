/*
 * Drives the already loaded main window through a scripted tour, checks the interface state at
 * each step and saves PNG screenshots into an output folder. Run does nothing unless a marker file
 * exists in the data folder. It navigates pages, toggles filters, moves the timeline and switches
 * themes, polling with Wait until the expected state appears. Descendants walks the visual tree to
 * find unnamed controls, and the local Shot renders a visual, optionally cropped, to a file. Any
 * failure writes export-error.txt, sets a nonzero exit code, and the window is closed either way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace FNReplayStats;

internal static class ShowcaseExport
{
    /// <summary>
    /// Steps run in a fixed order because later ones reuse state from earlier ones, such as the
    /// opened replay, the saved timeline position and the current theme.
    /// </summary>
    public static async Task Run(MainWindow window, string output)
    {
        // Without the marker file the method returns before creating the output folder or resizing
        // the window.
        if (!File.Exists(Path.Combine(Settings.DataFolder, "fictional-showcase.marker"))) return;
        Directory.CreateDirectory(output);
        // A fixed window size keeps screenshots the same pixel size, because Shot renders at 96
        // DPI from ActualWidth and ActualHeight.
        window.Width = 1600;
        window.Height = 1040;
        try
        {
            // Waits until the grid holds 12 rows. A timeout throws, and the catch block below
            // records it.
            await Wait(() => ((DataGrid)window.FindName("Games")).Items.Count == 12);
            var games = (DataGrid)window.FindName("Games");
            // FindIndex gives -1 when no header matches. The check below rejects -1 and 0, since a
            // column must precede CHESTS. It also requires two columns after it: with 10 columns
            // and CHESTS at index 8, 8 + 2 >= 10 fails before any out-of-range indexing.
            int chestColumn = games.Columns.ToList().FindIndex(c => c.Header?.ToString() == "CHESTS");
            if (chestColumn < 1 || chestColumn + 2 >= games.Columns.Count
                || games.Columns[chestColumn - 1].Header?.ToString() != "ELIMINATIONS"
                || games.Columns[chestColumn + 1].Header?.ToString() != "SPRITES"
                || games.Columns[chestColumn + 2].Header?.ToString() != "DURATION")
                throw new InvalidOperationException("The chest and sprite columns are out of order.");
            // Single throws unless the panel contains exactly one MetricCard.
            var tiles = ((StackPanel)window.FindName("ChestTiles")).Children.OfType<MetricCard>().Single();
            if (tiles.Value != "198") throw new InvalidOperationException("Season BR chest total does not match the fictional replay library.");
            // SetStatus is non-public, so it is reached through reflection. If GetMethod finds
            // nothing, the null-forgiving call throws, and the catch block handles it.
            typeof(MainWindow).GetMethod("SetStatus", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(window, new object[] { "Settings saved" });
            // The status bar must show right after SetStatus, and the next Wait requires it to
            // collapse again before the capture.
            if (window.FindName("ActivityStatusBar") is not FrameworkElement { Visibility: Visibility.Visible })
                throw new InvalidOperationException("Activity feedback did not show the status bar.");
            await Wait(() => window.FindName("ActivityStatusBar") is FrameworkElement { Visibility: Visibility.Collapsed });
            // Short delays let rendering catch up after layout changes before a bitmap is taken.
            await Task.Delay(200);
            Shot(window.Content as FrameworkElement, "01-replays-treasure-hunter.png");
            // Only controls present in the grid's visual tree are searched, and the match must
            // also be visible.
            if (!Descendants(games).OfType<ContentControl>().Any(c => c.ToolTip?.ToString() == "Lil’ Uzi Crew" && c.IsVisible))
                throw new InvalidOperationException("The showcase replay reward icon did not load.");
            Shot(games, "16-replay-list-rewards.png");
            ((Button)window.FindName("NavRewards")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var rewards = window.FindName("RewardsPage") as FrameworkElement;
            // Equals is the static object.Equals, so a null Tag fails quietly rather than
            // throwing. The boxed Tag must equal int 5.
            await Wait(() => rewards!.IsVisible && ((TextBlock)window.FindName("RewardsProgress")).Text.StartsWith($"4 of {TreasureRewards.Catalog.Count}") &&
                              Equals(((ItemsControl)window.FindName("RewardGroups")).Tag, 5));
            var rewardScroll = Descendants(rewards!).OfType<ScrollViewer>().First();
            await Task.Delay(200);
            Shot(window.Content as FrameworkElement, "14-treasure-hunt-rewards.png");
            // The same page is captured twice: once at the top and once scrolled to the bottom.
            rewardScroll.ScrollToBottom();
            await Task.Delay(200);
            Shot(window.Content as FrameworkElement, "17-treasure-hunt-gizmos.png");
            ((Button)window.FindName("NavSprites")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            var sprites = (ItemsControl)window.FindName("SpriteCollectionRows");
            var notMastered = (CheckBox)window.FindName("NotMasteredSpritesFilter");
            var owned = (CheckBox)window.FindName("OwnedSpritesFilter");
            var missing = (CheckBox)window.FindName("MissingSpritesFilter");
            var progress = (TextBlock)window.FindName("SpriteCollectionProgress");
            // Filter trace: with all three boxes checked there are 17 rows. Unchecking missing
            // gives 11. Rechecking it and unchecking notMastered gives 1 row containing "#27".
            // Also unchecking owned gives 0 rows and the empty message. Restoring both boxes
            // brings back 17.
            await Wait(() => sprites.IsVisible && sprites.Items.Count == 17);
            if (!progress.Text.StartsWith("12 of 59 owned") || !progress.Text.EndsWith("1 mastered"))
                throw new InvalidOperationException("The Sprite collection did not count the starter sprites and recorded variants.");
            missing.IsChecked = false;
            await Wait(() => sprites.Items.Count == 11);
            missing.IsChecked = true;
            notMastered.IsChecked = false;
            await Wait(() => sprites.Items.Count == 1 && Descendants(sprites).OfType<TextBlock>().Any(text => text.Text == "#27"));
            if (!Descendants(sprites).OfType<FaIcon>().Any(icon => icon.IsVisible && icon.IconName == "crown"))
                throw new InvalidOperationException("The mastered Cursed Exmarks did not show a crown.");
            owned.IsChecked = false;
            await Wait(() => ((TextBlock)window.FindName("EmptySpriteCollection")).IsVisible && sprites.Items.Count == 0);
            owned.IsChecked = true;
            notMastered.IsChecked = true;
            await Wait(() => sprites.Items.Count == 17);
            Shot(window.Content as FrameworkElement, "18-sprites.png");
            ((Button)window.FindName("NavReplays")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(200);
            // First throws if no realized row has a button with this tooltip.
            var viewButton = Descendants(games).OfType<Button>().First(b => b.ToolTip?.ToString() == "View replay");
            viewButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Wait(() => ((FrameworkElement)window.FindName("MatchTab")).Visibility == Visibility.Visible &&
                              ((TextBlock)window.FindName("MapDownloadStatus")).Text.StartsWith("Bundled map"));
            var rewardSection = (FrameworkElement)window.FindName("MatchRewardSection");
            if (!rewardSection.IsVisible || !Descendants(rewardSection).OfType<TextBlock>().Any(t => t.Text == "Lil’ Uzi Crew"))
                throw new InvalidOperationException("The showcase replay reward detail did not load.");
            await Task.Delay(200);
            var matchScroll = Descendants((FrameworkElement)window.FindName("MatchTab")).OfType<ScrollViewer>().First();
            matchScroll.ScrollToTop();
            // The scroll offset is applied during layout, so it is polled instead of read
            // immediately.
            await Wait(() => matchScroll.VerticalOffset == 0);
            var spriteSection = (FrameworkElement)window.FindName("MatchSpriteSection");
            var spriteScroll = Descendants(spriteSection).OfType<ScrollViewer>().Single();
            // Requires the sprite section to sit in column 2, match the reward section's width
            // within 1 pixel, be horizontally scrollable and show a visible crown.
            if (!spriteSection.IsVisible || Grid.GetColumn(spriteSection) != 2 ||
                Math.Abs(spriteSection.ActualWidth - rewardSection.ActualWidth) > 1 ||
                spriteScroll.ScrollableWidth <= 0 ||
                !Descendants(spriteSection).OfType<FaIcon>().Any(icon => icon.IconName == "crown" && icon.IsVisible))
                throw new InvalidOperationException("The extracted sprites panel did not show half-width cards with scrolling and a mastery crown.");
            // The full window is rendered, then cropped to the MatchRewardsLayout bounds.
            Shot(window.Content as FrameworkElement, "15-treasure-hunt-reward-detail.png", window.FindName("MatchRewardsLayout") as FrameworkElement);
            // Shrinking to MinWidth must move the sprite section to row 1, column 0. Restoring
            // 1600 must move it back to row 0, column 2, so both directions of the responsive
            // layout are checked.
            window.Width = window.MinWidth;
            await Wait(() => Grid.GetRow(spriteSection) == 1 && Grid.GetColumn(spriteSection) == 0);
            window.Width = 1600;
            await Wait(() => Grid.GetRow(spriteSection) == 0 && Grid.GetColumn(spriteSection) == 2);
            var playerGrid = (DataGrid)window.FindName("Players");
            int selectedPlayer = playerGrid.SelectedIndex;
            if (window.FindName("InventorySection") is not FrameworkElement { Visibility: Visibility.Visible })
                throw new InvalidOperationException("Own inventory section is not visible.");
            // The modulo wraps the index: with 5 rows and row 4 selected, the next selection is
            // row 0.
            playerGrid.SelectedIndex = (selectedPlayer + 1) % playerGrid.Items.Count;
            if (window.FindName("InventorySection") is not FrameworkElement { Visibility: Visibility.Collapsed } ||
                ((StackPanel)window.FindName("InventoryCards")).Children.Count != 0)
                throw new InvalidOperationException("Another roster selection still shows the owner's inventory.");
            if (window.FindName("PlayerVitalsHud") is not FrameworkElement { Visibility: Visibility.Collapsed })
                throw new InvalidOperationException("Another selected player borrowed the owner's health values.");
            // The original selection is restored before the inventory checks that follow.
            playerGrid.SelectedIndex = selectedPlayer;
            var timeline = (Slider)window.FindName("Timeline");
            // The current timeline value is saved so the view can be put back before the debrief
            // capture.
            var end = timeline.Value;
            timeline.Value = 800;
            // Passes only if some TextBlock tagged InventoryStackCount parses to an integer above
            // 1.
            if (!Descendants((StackPanel)window.FindName("InventoryCards")).OfType<TextBlock>().Any(t => t.Tag?.ToString() == "InventoryStackCount" && int.TryParse(t.Text, out int quantity) && quantity > 1))
                throw new InvalidOperationException("Stacked inventory items did not show a quantity badge.");
            ((FrameworkElement)window.FindName("InventorySection")).BringIntoView();
            await Task.Delay(200);
            Shot(window.Content as FrameworkElement, "10-inventory-quantities.png");
            timeline.Value = end;
            matchScroll.ScrollToTop();
            await Task.Delay(500);
            Shot(window.Content as FrameworkElement, "02-match-debrief.png");
            ((FrameworkElement)window.FindName("PersonalTiles")).BringIntoView();
            await Task.Delay(200);
            Shot(window.Content as FrameworkElement, "13-chest-source-types.png");
            ((FrameworkElement)window.FindName("MatchTiles")).BringIntoView();
            var add = (Button)window.FindName("AddToListButton");
            add.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Wait(() => add.ContextMenu?.IsOpen == true);
            add.ContextMenu!.Items.OfType<MenuItem>().Single(i => $"{i.Header}" == "Streamers").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            // Each poll opens a new Database on replays.db and requires exactly one list named
            // Streamers with 4 members.
            await Wait(() => new Database(Path.Combine(Settings.DataFolder, "replays.db")).PlayerLists().Single(l => l.Name == "Streamers").Members == 4);
            add.ContextMenu.IsOpen = false;
            ((TextBlock)window.FindName("MapCaption")).Text = "DEMO · Fictional matches, players, routes and encounters. " + ((TextBlock)window.FindName("MapCaption")).Text;
            ((Button)window.FindName("FullscreenButton")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(500);
            // Queuing an empty action at ApplicationIdle returns only after higher-priority
            // dispatcher work, including rendering, has run.
            await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            // Single throws unless exactly one window other than the main one is open.
            var explorer = Application.Current.Windows.Cast<Window>().Single(w => w != window);
            Shot(explorer.Content as FrameworkElement, "03-match-explorer.png");
            explorer.Close();
            ((Button)window.FindName("NavSettings")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The settings page is captured at a taller height, and the height goes back to 1040
            // after the player lists capture.
            window.Height = 1280;
            ((TextBox)window.FindName("FolderBox")).Text = @"%LOCALAPPDATA%\FortniteGame\Saved\Demos";
            ((TextBox)window.FindName("AccountBox")).Text = "";
            ((TextBlock)window.FindName("DataPath")).Text = "Demo library · fictional data";
            await Task.Delay(200);
            Shot(window.Content as FrameworkElement, "04-settings.png");
            ((Button)window.FindName("NavPlayerLists")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Wait(() => ((DataGrid)window.FindName("MembersGrid")).Items.Count > 0);
            ((DataGrid)window.FindName("MembersGrid")).SelectedIndex = 0;
            await Wait(() => ((DataGrid)window.FindName("MemberReplaysGrid")).Items.Count == 12);
            Shot(window.Content as FrameworkElement, "06-player-lists.png");
            window.Height = 1040;
            // The prompt is its own window, so its content is captured on its own and the window
            // is closed afterwards.
            var prompt = new UpdateInstallPrompt(window, DesktopUpdater.InstalledVersion);
            prompt.Show();
            await Task.Delay(200);
            Shot(prompt.Content as FrameworkElement, "07-update-confirmation.png");
            prompt.Close();
            ((ComboBox)window.FindName("ThemeSelector")).SelectedValue = "neon";
            ((Button)window.FindName("NavReplays")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(400);
            Shot(window.Content as FrameworkElement, "05-replays-override.png");
            ((ComboBox)window.FindName("ThemeSelector")).SelectedValue = "treasure-hunters";
            await Task.Delay(250);
            Shot(window.Content as FrameworkElement, "11-replays-light.png");
            ((ComboBox)window.FindName("ThemeSelector")).SelectedValue = "treasure-hunters-dark";
            await Task.Delay(300);
            Shot(window.Content as FrameworkElement, "08-replays-dark.png");
            // The first game is selected before the explorer is opened again.
            games.SelectedIndex = 0;
            await Task.Delay(500);
            ((Button)window.FindName("FullscreenButton")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Task.Delay(400);
            var darkExplorer = Application.Current.Windows.Cast<Window>().Single(w => w != window);
            Shot(darkExplorer.Content as FrameworkElement, "09-explorer-dark.png");
            darkExplorer.Close();
        }
        catch (Exception ex)
        {
            // The error file contains the exception and the current status text. Shot overwrites
            // that text with the demo caption, so after any capture it shows that caption.
            await File.WriteAllTextAsync(Path.Combine(output, "export-error.txt"), ex + "\n" + ((TextBlock)window.FindName("Status")).Text);
            Environment.ExitCode = 1;
        }
        finally
        {
            // Runs after success or failure, closing the main window.
            window.Close();
        }

        // Shot writes the demo caption into the status bar, then calls UpdateLayout so the new
        // text is measured before rendering.
        void Shot(FrameworkElement? visual, string filename, FrameworkElement? region = null)
        {
            ((TextBlock)window.FindName("Status")).Text = "DEMO · Fictional matches and player names · Recorded data may vary by replay";
            visual!.UpdateLayout();
            // Sizes are rounded up and rendered at 96 DPI, so one pixel equals one
            // device-independent unit.
            var render = new RenderTargetBitmap((int)Math.Ceiling(visual.ActualWidth), (int)Math.Ceiling(visual.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            render.Render(visual);
            BitmapSource image = render;
            if (region != null)
            {
                // The region's origin is translated into the visual's coordinates, then clamped to
                // the bitmap. For example, origin (10.4, 20.7) with width 300.2 gives x 10 and
                // right ceil(310.6) = 311, so the crop is 301 pixels wide.
                var point = region.TranslatePoint(new Point(), visual);
                int x = Math.Max(0, (int)Math.Floor(point.X));
                int y = Math.Max(0, (int)Math.Floor(point.Y));
                int right = Math.Min(render.PixelWidth, (int)Math.Ceiling(point.X + region.ActualWidth));
                int bottom = Math.Min(render.PixelHeight, (int)Math.Ceiling(point.Y + region.ActualHeight));
                // A region lying fully outside the rendered area would leave an empty rectangle,
                // so it throws instead.
                if (right <= x || bottom <= y) throw new InvalidOperationException("The capture region is outside the screenshot.");
                image = new CroppedBitmap(render, new Int32Rect(x, y, right - x, bottom - y));
            }
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(image));
            // File.Create overwrites any existing file with the same name.
            using var stream = File.Create(Path.Combine(output, filename));
            png.Save(stream);
        }
    }

    /// <summary>
    /// Yields every visual descendant depth-first, each child before its own children. The parent
    /// itself is not included. Only elements already in the visual tree, such as realized rows and
    /// applied templates, are found.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            yield return child;
            foreach (var grandchild in Descendants(child)) yield return grandchild;
        }
    }

    /// <summary>
    /// Checks the condition immediately and then up to 300 times in total, pausing 100 ms after
    /// each failed check. That is roughly 30 seconds plus the time spent checking, after which it
    /// throws TimeoutException.
    /// </summary>
    private static async Task Wait(Func<bool> ready)
    {
        for (int attempt = 0; attempt < 300; attempt++)
        {
            if (ready()) return;
            await Task.Delay(100);
        }
        throw new TimeoutException("Showcase interface did not finish loading.");
    }
}
