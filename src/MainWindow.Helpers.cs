/*
 * Helpers for the main window. They work out a member's kills, deaths and placement in a match,
 * where the owner's missing values fall back to the match's own. They cut inventory frames,
 * transfers, storms, routes and kills down to a replay time, and they build inventory cards and
 * map markers in the InventoryCards and MapCanvas panels. They also load a member's replays off
 * the UI thread into display rows, add roster players to lists through a modal dialog, and build
 * sprite collection rows that mark each variant as seen, extracted or only confirmed.
 */
#pragma warning disable CS8632, CS8602, CS8600, CS8618, CS0219, CS8630, CS8615, CS8619, CS8603, CA1416, CS8509, CS8629, CS8622, CS8610, CS8624, CS8602, CS8615
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace FNReplayStats;

public partial class MainWindow : Window
{
    /// <summary>The kills a member scored in one match; the owner's own count falls back to the match's.</summary>
    private static long MemberKills(Match match, Participant player) => (player.Kills ?? (player.Owner ? match.Kills : null)).GetValueOrDefault();

    /// <summary>One death when the replay recorded it, otherwise the final eliminations with the member as victim.</summary>
    private static int MemberDeaths(Match match, Participant player) =>
        Math.Max(player.Death != null ? 1 : 0,
                 match.Eliminations.Count(e => Analytics.Final(e) && player.Id.HasValue && e.VictimId == player.Id));

    /// <summary>
    /// The player's own placement wins, and only the owner falls back to match.Placement.
    /// MemberPlacements drops the null results, because a lifted comparison of null with 0 is
    /// false.
    /// </summary>
    private static int? MemberPlacement(Match match, Participant player) => player.Placement ?? (player.Owner ? match.Placement : null);

    /// <summary>The placements a member actually reached, without the unplaced matches.</summary>
    private static IEnumerable<int> MemberPlacements(IEnumerable<(Match Match, Participant Player)> gathered) =>
        gathered.Select(x => MemberPlacement(x.Match, x.Player))
                .Where(p => p > 0)
                .Select(p => p.Value);

    // ===== Inventory at a moment of the match =====

    private static IEnumerable<ItemTransfer> TransfersSoFar(IEnumerable<ItemTransfer> transfers, Participant? owner, double time) =>
        transfers.Where(t => owner?.Id is int id && t.PlayerId == id && t.Time <= time);

    /// <summary>
    /// A null owner, or one without an Id, yields nothing because the pattern `owner?.Id is int id`
    /// fails. Unlike transfers, frames flagged QuantityOnly are skipped.
    /// </summary>
    private static IEnumerable<InventoryFrame> FramesSoFar(IEnumerable<InventoryFrame> frames, Participant? owner, double time) =>
        frames.Where(f => owner?.Id is int id && f.PlayerId == id && f.Time <= time && !f.QuantityOnly);

    /// <summary>
    /// Whole-match counterpart of FramesSoFar: there is no time cut and QuantityOnly frames are
    /// kept, and owner must not be null.
    /// </summary>
    private static IEnumerable<InventoryFrame> FramesOf(IEnumerable<InventoryFrame> frames, Participant owner) =>
        frames.Where(f => f.PlayerId == owner.Id);

    /// <summary>
    /// Whole-match counterpart of TransfersSoFar, with no time bound.
    /// </summary>
    private static IEnumerable<ItemTransfer> TransfersOf(IEnumerable<ItemTransfer> transfers, Participant owner) =>
        transfers.Where(t => t.PlayerId == owner.Id);

    /// <summary>One card of the inventory list: the item's icon framed in its rarity colour, its stack count, name and rarity.</summary>
    private void AddInventoryCard(InventorySlot slot)
    {
        // An empty slot has a null Item, and its card is then only an empty frame with no icon,
        // badge or text.
        CarriedItem? item = slot.Item;
        Lookup? weapon = catalog.Find("weapon", item?.ItemId);
        // The name is "" when the slot is empty or the catalog has no weapon entry for the item.
        string name = item != null ? weapon?.Name.Trim() ?? "" : "";
        BitmapImage? icon = item == null ? null : Portrait(weaponImages.Find(item.ItemId, weapon?.Image));
        string? rarity = ItemRarity.Name(weapon?.Rarity);
        string? rarityColor = ItemRarity.Color(weapon?.Rarity);
        // The catalog's rarity colour string is parsed by WPF's ColorConverter. With no colour,
        // the brush stays null and the frame uses the default border colour.
        Brush? rarityBrush = rarityColor == null ? null : new SolidColorBrush((Color)ColorConverter.ConvertFromString(rarityColor));
        // A catalog name that equals the raw item id, ignoring case, counts as unresolved. The
        // card then shows just the frame, with the id as its tooltip.
        bool known = item != null && name.Length > 0 && !name.Equals(item.ItemId, StringComparison.OrdinalIgnoreCase);

        DockPanel card = new() { Margin = new Thickness(0, 3, 0, 3) };
        // The active slot is marked only by a thicker border, 3 units against 1.
        Border frame = new()
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 44,
            Height = 44,
            BorderBrush = rarityBrush ?? ColorBrush("#654A83"),
            BorderThickness = new Thickness(slot.Active ? 3 : 1),
            CornerRadius = new CornerRadius(5),
            Background = ColorBrush("#28160938"),
            Padding = new Thickness(3),
            Margin = new Thickness(0, 0, 10, 0),
            ToolTip = item?.ItemId
        };
        if (known)
        {
            Grid content = new();
            if (icon != null)
                content.Children.Add(new Image { Source = icon, Stretch = Stretch.Uniform });
            // The property pattern fails for a null Count and for 1, so the badge appears only for
            // stacks of two or more.
            if (item.Count is > 1)
            {
                TextBlock stack = new()
                {
                    Text = item.Count.Value.ToString(),
                    Tag = "InventoryStackCount",
                    Foreground = Brushes.White,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0)
                };
                // The badge shares the grid cell with the icon and sits over its bottom-right
                // corner.
                content.Children.Add(new Border
                {
                    Child = stack,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Background = new SolidColorBrush(Color.FromArgb(220, 20, 20, 18)),
                    CornerRadius = new CornerRadius(2),
                    Padding = new Thickness(2, 0, 2, 0)
                });
            }
            frame.Child = content;
        }
        // The frame docks left and is added first, so the text panel added later fills the
        // remaining width as the panel's last child.
        DockPanel.SetDock(frame, Dock.Left);
        card.Children.Add(frame);

        if (known)
        {
            StackPanel text = new()
            {
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = name + (rarity != null ? " · " + rarity : "") + (item.Ammo is int ammo ? $" · {ammo} ammo" : "")
            };
            // This line adds " ×count" whenever Count has a value, including 1, unlike the badge.
            text.Children.Add(new TextBlock
            {
                Text = name + (item.Count is int count ? $" ×{count}" : ""),
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            if (rarity != null)
                text.Children.Add(new TextBlock { Text = rarity, Foreground = rarityBrush, FontSize = 10, FontWeight = FontWeights.SemiBold });
            card.Children.Add(text);
        }
        // Cards are appended in call order; nothing here clears earlier ones.
        InventoryCards.Children.Add(card);
    }

    // ===== Map =====

    private static Point MapPoint(MapFrame frame, Position position)
    {
        (double x, double y) = frame.Project(position);
        // Scales the projected coordinates onto a 700-unit square, so a projection of (0.5, 0.25)
        // lands at (350, 175).
        return new Point(x * 700, y * 700);
    }

    /// <summary>
    /// Keeps every storm that has started by the given time, whatever its end.
    /// </summary>
    private static IEnumerable<Storm> StormsSoFar(IEnumerable<Storm> storms, double time) => storms.Where(s => s.Start <= time);

    /// <summary>
    /// Route points up to the time are projected in their original order, ready to be joined as a
    /// path.
    /// </summary>
    private static IEnumerable<Point> RouteSoFar(MapFrame frame, IEnumerable<RoutePoint> route, double time) =>
        route.Where(p => p.Time <= time).Select(p => MapPoint(frame, p.Position));

    /// <summary>Every step-th point of the route, and always its last one.</summary>
    private static IEnumerable<RoutePoint> EveryNth(List<RoutePoint> route, int step) =>
        route.Where((point, i) => i % step == 0 || i == route.Count - 1);

    /// <summary>
    /// Only final eliminations count as kills here, and ones without a position are dropped because
    /// they cannot be placed.
    /// </summary>
    private static IEnumerable<Elimination> KillsSoFar(IEnumerable<Elimination> eliminations, double time) =>
        eliminations.Where(e => Analytics.Final(e) && e.Time <= time && e.Position != null);

    private void AddMapDot(MapFrame frame, Position position, Brush color, string text, double radius = 5)
    {
        Point point = MapPoint(frame, position);
        // A NaN or infinite projection skips the dot silently instead of placing it off the
        // canvas.
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
            return;
        Ellipse dot = new()
        {
            Width = radius * 2,
            Height = radius * 2,
            Fill = color,
            Stroke = Brushes.White,
            StrokeThickness = 1,
            ToolTip = text
        };
        // Canvas places the top-left corner, so the dot is shifted by its radius to centre it. A
        // point at (350, 175) with radius 5 puts the corner at (345, 170).
        Canvas.SetLeft(dot, point.X - radius);
        Canvas.SetTop(dot, point.Y - radius);
        MapCanvas.Children.Add(dot);
    }

    /// <summary>A round marker showing the player's outfit, or an icon for a player, bot or NPC without one.</summary>
    private void AddMapPortrait(MapFrame frame, Position position, Participant? participant, Brush accent, string tip, double diameter)
    {
        Point point = MapPoint(frame, position);
        if (!double.IsFinite(point.X) || !double.IsFinite(point.Y))
            return;
        // The outfit image is looked up by the outfit id together with the catalog's image entry.
        // A null participant never gets a portrait.
        BitmapImage? portrait = participant == null ? null : Portrait(outfitImages.Find(participant.OutfitId, catalog.Find("outfit", participant.OutfitId)?.Image));
        Grid marker = new() { Width = diameter, Height = diameter, ToolTip = tip };
        Brush fill;
        // UniformToFill with top alignment crops the image from its top so the head stays inside
        // the circle.
        if (portrait != null)
            fill = new ImageBrush(portrait) { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Top };
        else
            fill = ColorBrush("#190B32");
        marker.Children.Add(new Ellipse { Fill = fill, Stroke = accent, StrokeThickness = 2 });
        // Without a portrait, an icon is drawn at 48% of the diameter. The NPC check comes before
        // the bot check, so an entry flagged as both shows the ghost.
        if (portrait == null)
        {
            marker.Children.Add(new FaIcon
            {
                IconName = participant?.Npc == true ? "ghost" : participant?.Bot == true ? "robot" : "user",
                FontSize = diameter * 0.48,
                Foreground = accent,
                HorizontalAlignment = HorizontalAlignment.Center
            });
        }
        Canvas.SetLeft(marker, point.X - diameter / 2);
        Canvas.SetTop(marker, point.Y - diameter / 2);
        MapCanvas.Children.Add(marker);
    }

    // ===== A member's replays =====

    private async Task<List<MemberReplay>> MemberReplaysAsync(ListMember member)
    {
        // Only the database query runs on the thread pool; the rows, which read the catalog, are
        // built after the await on the calling context.
        IReadOnlyList<Match> matches = await Task.Run(() => db.ReplaysWithPlayer(member.AccountId));
        return matches.Select(m => MemberReplayRow(m, member)).ToList();
    }

    private MemberReplay MemberReplayRow(Match match, ListMember member)
    {
        // The participant's account id is normalized before comparison, while member.AccountId is
        // compared as stored.
        Participant? player = match.Players.FirstOrDefault(p => PlayerIdentity.Normalize(p.AccountId) == member.AccountId);
        // Unlike MemberPlacement, the owner's row prefers the match's placement over the player's
        // own. A missing player, or no placement at all, shows "—".
        int? placement = player?.Owner == true ? match.Placement ?? player.Placement : player?.Placement;
        // Same fallback as MemberKills, but kept nullable so a missing value shows "—" instead of
        // 0.
        uint? kills = player?.Kills ?? (player?.Owner == true ? match.Kills : null);
        return new MemberReplay(
            match,
            match.DisplayName,
            LocalDisplay.DateTime(match.PlayedAt),
            catalog.Name("mode", match.Mode),
            placement?.ToString() ?? "—",
            kills?.ToString() ?? "—");
    }

    // ===== Roster: adding a player to a list =====

    private async void AddToNewList(RosterEntry row)
    {
        // A cancelled dialog yields null and the method ends without a status message.
        if (CreateListDialog() is not long id)
            return;
        // Unlike AddToList, the result of AddListMember is not checked here.
        await Task.Run(() => db.AddListMember(id, row.AccountId, row.Name));
        SetStatus($"{row.Name} added to the new list");
    }

    private async void AddToList(RosterEntry row, PlayerList list)
    {
        // A false result from AddListMember is reported as the player already being on the list.
        bool added = await Task.Run(() => db.AddListMember(list.Id, row.AccountId, row.Name));
        SetStatus(added ? $"{row.Name} added to {list.Name}" : $"{row.Name} is already in {list.Name}");
    }

    /// <summary>Asks for a new list's name and creates it; null when cancelled.</summary>
    private long? CreateListDialog()
    {
        var input = new TextBox { Margin = new Thickness(16, 16, 16, 8), MinWidth = 340 };
        var notify = new CheckBox { Content = "Notify when a replay with a member is imported", Margin = new Thickness(16, 0, 16, 0) };
        // IsDefault lets Enter in the name box press the button.
        var create = new Button { Content = "CREATE LIST", Margin = new Thickness(16), IsDefault = true };
        var content = new StackPanel();
        content.Children.Add(input);
        content.Children.Add(notify);
        content.Children.Add(create);
        var dialog = new Window { Title = "New player list", Owner = this, Width = 440, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = ColorBrush("#160A2C"), Content = content, ResizeMode = ResizeMode.NoResize };
        long? id = null;
        // Focus is set once the window has loaded, so typing goes straight into the name box.
        dialog.Loaded += (_, _) => input.Focus();
        // Setting DialogResult closes the dialog and makes ShowDialog return true. The id is
        // passed out through the captured local.
        create.Click += (_, _) =>
        {
            // The dialog stays open with the message when the name is refused.
            try { id = db.CreatePlayerList(input.Text, notify.IsChecked == true); dialog.DialogResult = true; }
            catch (ArgumentException error) { MessageBox.Show(dialog, error.Message); }
        };
        // Closing the window any other way leaves DialogResult unset, so ShowDialog does not
        // return true and the result is null.
        return dialog.ShowDialog() == true ? id : null;
    }

    // ===== Item collection =====

    private static bool OwnMatch(Match match, string account, bool ambiguous) => !ambiguous && (match.Focus(account)?.Owner ?? false);

    /// <summary>
    /// Builds one variant cell of a collection row. A null variant gives a null cell.
    /// </summary>
    private CollectionSprite? CollectionSpriteFor(SpriteCollection.Variant? variant, string name, Dictionary<string, bool> extracted, HashSet<string> confirmed)
    {
        if (variant == null)
            return null;
        // When the item id has no weapon entry, the catalog is tried again with "_Variant_A"
        // appended.
        Lookup? weapon = catalog.Find("weapon", variant.ItemId) ?? catalog.Find("weapon", variant.ItemId + "_Variant_A");
        string? image = weapon?.Image;
        BitmapImage? icon = image != null && image.Length > 0 ? Portrait(image) : null;
        // A variant counts as seen when its id is in the extracted map with either value, or when
        // it is a starter. isExtracted is the map's value, and false when the id is absent.
        bool seen = extracted.TryGetValue(variant.ItemId, out bool isExtracted) || variant.Starter;
        // For example, an id mapped to false that is also in confirmed is seen but not extracted,
        // so confirmedOnly is true. A starter absent from the map but confirmed also gives true.
        bool confirmedOnly = seen && !isExtracted && confirmed.Contains(variant.ItemId);
        // The fifth argument is true when the variant is extracted or only confirmed.
        return new CollectionSprite(name, variant.Number, icon, seen, isExtracted | confirmedOnly, confirmedOnly);
    }

    /// <summary>
    /// One row per species, with cells for the base, Fortune, Cursed and Liquid Gold variants. Any
    /// variant the collection returns as null becomes a null cell.
    /// </summary>
    private CollectionRow CollectionRowFor(SpriteCollection.Species sprite, Dictionary<string, bool> extracted, HashSet<string> confirmed) =>
        new CollectionRow(
            sprite.Name,
            sprite.Rarity,
            CollectionSpriteFor(SpriteCollection.Base(sprite), sprite.Name, extracted, confirmed),
            CollectionSpriteFor(SpriteCollection.Fortune(sprite), "Fortune " + sprite.Name, extracted, confirmed),
            CollectionSpriteFor(SpriteCollection.Cursed(sprite), "Cursed " + sprite.Name, extracted, confirmed),
            CollectionSpriteFor(SpriteCollection.LiquidGold(sprite), "Liquid Gold " + sprite.Name, extracted, confirmed));
}
