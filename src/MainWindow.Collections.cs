/*
 * Builds the window's collection views: the treasure reward collection, the season Sprite
 * collection with its filters, and the reward and Sprite cards shown for a single replay. Both
 * collection counts use only replays in which the participant focused for the configured account
 * is the owner. When no account is set and the replays show two or more distinct accounts, each
 * collection shows a prompt to pick the account instead of any counts. RefreshVisibleCollections
 * recounts a collection only while its dirty flag is set and its page is visible.
 * RefreshSpriteCollection stores the full rows in collectionRows, and ApplySpriteFilters derives
 * the displayed rows from them, so a filter change never recounts replays.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace FNReplayStats;

public partial class MainWindow : Window
{
    /// <summary>
    /// True only when the AppContext switch is present and set to true; a missing switch counts as
    /// false.
    /// </summary>
    private static bool Standalone =>
        AppContext.TryGetSwitch("FNReplayStats.Standalone", out var forced) && forced;

    /// <summary>
    /// Assigned once in the constructor, either from Settings.Load or from defaults when loading
    /// throws.
    /// </summary>
    private readonly Settings settings;
    private Database db;
    private Catalog catalog;
    private SeasonCatalog seasons;
    private ReplayMonitor monitor;
    private Match selected;
    private bool ready;
    private bool closing;
    private bool startupComplete;
    private IMapArchive mapArchive;
    private ArchiveArtwork matchArtwork;
    private CancellationTokenSource mapLoad;
    private readonly ImportNotifications notifications;
    private Window fullscreen;
    private Participant selectedPlayer;
    private OutfitImages outfitImages;
    private OutfitImages weaponImages;
    /// <summary>
    /// Mirrors the monitor's last progress Busy flag; the status hide timer keeps the banner up
    /// while it is true.
    /// </summary>
    private bool scanBusy;
    /// <summary>
    /// The status hide timer hides the activity bar only while this is zero.
    /// </summary>
    private int loadingReplays;
    private bool checkingUpdate;
    private PreparedUpdate pendingUpdate;
    /// <summary>
    /// Timeline position at which the running playback started; each tick adds the stopwatch's
    /// elapsed seconds to it.
    /// </summary>
    private double playbackStart;
    /// <summary>
    /// True only while the playback timer itself is writing Timeline.Value.
    /// </summary>
    private bool advancingPlayback;
    /// <summary>
    /// RefreshData sets refreshing for its whole run; a call arriving meanwhile sets refreshAgain
    /// and returns, and one rerun follows at the end.
    /// </summary>
    private bool refreshing, refreshAgain;
    private bool loadingImports;
    /// <summary>
    /// restoringGameSelection is true only while SetReplayRows swaps the game list and restores its
    /// selection.
    /// </summary>
    private bool restoringGameSelection, loadingLists, loadingListDetails;
    private int listRequest, memberRequest;
    private int gameLoad;
    private MapFrame fallbackFrame;

    /// <summary>Empty for bots and NPCs whose platform is missing or recorded as "Unknown".</summary>
    public static string PlatformLabel(Participant player) =>
        (player.Bot || player.Npc) && (string.IsNullOrWhiteSpace(player.Platform) ||
            player.Platform.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
            ? ""
            : player.Platform;

    private static Brush ColorBrush(string hex) => SeasonThemes.Brush(hex);

    /// <summary>
    /// Adds a MetricCard to the panel. The label is searched in a fixed order, so the first match
    /// wins: "WIN RATE" contains none of BOT, NPC, ELIM, VICTOR, PLACE, DAMAGE or PLAYER, so it
    /// gets "bullseye", and "AVG. PLACEMENT" gets "trophy".
    /// </summary>
    private void Metric(Panel panel, string label, string value, string icon, string color,
        string detail = "", bool compactDetail = false)
    {
        // A one- or two-character icon (a literal code point) is replaced by a named icon picked from the label.
        if (icon.Length <= 2)
            icon = label.Contains("BOT") ? "robot" : label.Contains("NPC") ? "ghost" :
                label.Contains("ELIM") ? "skull-crossbones" :
                label.Contains("VICTOR") || label.Contains("PLACE") ? "trophy" :
                label.Contains("DAMAGE") ? "gun" : label.Contains("PLAYER") ? "user" :
                label.Contains("RATE") ? "bullseye" : "crosshairs";
        // Every card gets a 12-unit right and bottom margin, which spaces cards in a wrapping
        // panel.
        panel.Children.Add(new MetricCard
        {
            Label = label, Value = value, Icon = icon, Detail = detail, CompactDetail = compactDetail,
            Foreground = ColorBrush(color), Margin = new Thickness(0, 0, 12, 12)
        });
    }
    /// <summary>
    /// Returns null when the participant focused for the configured account is not the owner, and
    /// also when the match has no extracted Sprites.
    /// </summary>
    private SpriteCard[] ReplaySpriteCards(Match match)
    {
        if (match.Focus(settings.PlayerAccountId)?.Owner != true) return null;
        return match.ExtractedSprites?.Select(storedSprite =>
        {
            // An id missing from the weapon catalog is retried with "_Variant_A" appended; if both
            // miss, the card uses the raw item id as its name.
            var item = catalog.Find("weapon", storedSprite.ItemId) ?? catalog.Find("weapon", storedSprite.ItemId + "_Variant_A");
            return new SpriteCard(item?.Name ?? storedSprite.ItemId, Portrait(item?.Image)!, storedSprite.Mastered, storedSprite.ViaVictoryRoyale);
        }).ToArray();
    }

    /// <summary>
    /// Only width changes affect the side-by-side decision, so height-only resizes skip the
    /// relayout.
    /// </summary>
    private void MatchRewardsSizeChanged(object s, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
            LayoutMatchRewards();
    }

    /// Side by side when both groups are visible and there's room; otherwise a stack
    /// (rewards first). Columns always rebalance so no gap is left behind.
    private void LayoutMatchRewards()
    {
        // Both sections must be visible and the grid at least 1100 wide; at 1050 wide the sections
        // stack even when both are shown.
        var sideBySide = MatchRewardsLayout.ActualWidth >= 1100 &&
            MatchRewardSection.Visibility == Visibility.Visible &&
            MatchSpriteSection.Visibility == Visibility.Visible;
        // Column 1 is the 18-unit gap and column 2 holds the Sprites; in stacked mode both
        // collapse to zero width.
        MatchRewardsLayout.ColumnDefinitions[1].Width = new GridLength(sideBySide ? 18 : 0);
        MatchRewardsLayout.ColumnDefinitions[2].Width =
            sideBySide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        // When stacked, the Sprite section moves to column 0, row 1, under the rewards.
        Grid.SetColumn(MatchSpriteSection, sideBySide ? 2 : 0);
        Grid.SetRow(MatchSpriteSection, sideBySide ? 0 : 1);
    }

    /// <summary>
    /// The replay list sets the card's count, and a date is passed only when exactly one replay
    /// holds the reward. Two or more replays give a count with no date, and no list gives a count
    /// of 0.
    /// </summary>
    private RewardCard MakeRewardCard(TreasureReward reward, IReadOnlyList<DateTime> replays = null)
    {
        // Bundled artwork when the reward has it; otherwise the weapon's catalog image, or no icon.
        BitmapImage iconSource = reward.Artwork is { } artwork
            ? new BitmapImage(new Uri($"pack://application:,,,/FNReplayStats;component/Assets/Rewards/{artwork}"))
            : catalog.Find("weapon", reward.ItemId)?.Image is { Length: > 0 } weaponArt
                ? Portrait(weaponArt)
                : null;
        return new RewardCard(
            reward, iconSource,
            replays?.Count ?? 0,
            replays is { Count: 1 } ? replays[0] : null);
    }

    /// <summary>
    /// Per-replay cards pass no replay list, so each one carries a count of 0 and no date.
    /// </summary>
    private RewardCard[] ReplayRewardCards(Match match) =>
        [.. TreasureRewards.ReplayBadges(match).Select(reward => MakeRewardCard(reward))];

    /// <summary>
    /// Rebuilds the reward collection from the in-memory matches, grouped by reward group, with
    /// progress text for catalog rewards.
    /// </summary>
    private void RefreshRewards()
    {
        var account = settings.PlayerAccountId;
        // Skip(1).Any() is true once a second distinct, non-blank account id appears, and only
        // when no account is configured.
        var ambiguous = string.IsNullOrWhiteSpace(account) &&
            matches.Select(m => m.Focus("")?.AccountId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase).Skip(1).Any();
        // One pass; prize ids are matched case-insensitively and counted once per replay.
        var recordings = matches.Where(m => !ambiguous && m.Focus(account)?.Owner == true)
            .SelectMany(m => m.TreasurePrizeIds.Distinct(StringComparer.OrdinalIgnoreCase).Select(id => (id, m.PlayedAt)))
            .GroupBy(r => r.id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(r => r.PlayedAt).ToArray(), StringComparer.OrdinalIgnoreCase);
        // Catalog rewards always appear, found or not. Recorded ids outside the catalog are added
        // only when Find places them in the "Other recorded rewards" group.
        var recorded = TreasureRewards.Catalog.Concat(
            recordings.Keys.Select(TreasureRewards.Find).Where(r => r.Group == "Other recorded rewards"));
        // GroupBy keeps groups in order of first appearance, so catalog groups come before the
        // extra recorded group.
        RewardGroups.ItemsSource = recorded.GroupBy(r => r.Group)
            .Select(g => new RewardGroup(g.Key, g.Select(r => MakeRewardCard(r, recordings.GetValueOrDefault(r.Id))).ToArray()))
            .ToArray();
        // Only catalog entries count toward progress. For example, 12 catalog ids found out of 30
        // gives "12 of 30".
        var found = TreasureRewards.Catalog.Count(r => recordings.ContainsKey(r.Id));
        // When ambiguous, recordings is empty, so the text prompts for an account instead of
        // showing 0 of N.
        RewardsProgress.Text = ambiguous
            ? "Select your Epic account in Settings to see its recorded rewards."
            : $"{found} of {TreasureRewards.Catalog.Count} catalog rewards found in your replays";
    }

    /// <summary>
    /// Widths of 1120 or more give 5 columns; anything narrower gives 3.
    /// </summary>
    private void RewardGroupsSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Tag carries the column count for the group layout.
        if (sender is ItemsControl groups)
            groups.Tag = e.NewSize.Width >= 1120 ? 5 : 3;
    }

    // Collections marked dirty are recounted once, when their page is visible.
    private void RefreshVisibleCollections()
    {
        // A hidden page keeps its dirty flag and is recounted when this runs again after the page
        // becomes visible.
        if (rewardCollectionDirty && RewardsPage.Visibility == Visibility.Visible)
        {
            RefreshRewards();
            // The flag is cleared only after a completed refresh, so an exception leaves the
            // collection dirty.
            rewardCollectionDirty = false;
        }
        if (spriteCollectionDirty && SpritesPage.Visibility == Visibility.Visible)
        {
            RefreshSpriteCollection();
            spriteCollectionDirty = false;
        }
    }

    /// <summary>
    /// Counts Sprites owned and mastered for season "43" only, merging Sprites extracted from
    /// replays with mastery confirmed from files in the data folder.
    /// </summary>
    private void RefreshSpriteCollection()
    {
        const string season = "43";
        var account = settings.PlayerAccountId;
        var seasonal = matches.Where(m => ChestTracking.Season(m.Branch) == season).ToArray();
        // Take(2) is enough because the only question is whether more than one account appears.
        var accounts = seasonal.Select(m => m.Focus("")?.AccountId).Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase).Take(2).ToArray();
        var ambiguous = string.IsNullOrWhiteSpace(account) && accounts.Length > 1;
        // With no configured account and a single account seen, that account is used for confirmed
        // mastery.
        var focusAccount = string.IsNullOrWhiteSpace(account) ? accounts.FirstOrDefault() : account;
        // A null account is passed when ambiguous, so confirmed mastery is not attributed to any
        // one of several accounts.
        var confirmed = SpriteCollection.ConfirmedMastery(Settings.DataFolder, ambiguous ? null : focusAccount);
        // Extracted Sprites are keyed by collection id, and an entry counts as mastered when any
        // extraction of it was mastered.
        var extracted = seasonal.Where(m => !ambiguous && m.Focus(account)?.Owner == true)
            .SelectMany(m => m.ExtractedSprites ?? []).GroupBy(s => SpriteCollection.CollectionId(s.ItemId), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Any(s => s.Mastered), StringComparer.OrdinalIgnoreCase);
        collectionRows = [.. SpriteCollection.TreasureHunters.Select(s => CollectionRowFor(s, extracted, confirmed))];
        // Each row holds up to four variants; OfType drops the empty ones. Ten rows with all four
        // variants give 40 cards.
        var cards = collectionRows.SelectMany(row => new[] { row.Base, row.Fortune, row.Cursed, row.LiquidGold }).OfType<CollectionSprite>().ToArray();
        SpriteCollectionProgress.Text = ambiguous
            ? "Select your Epic account in Settings to see its recorded sprites."
            : $"{cards.Count(card => card.Owned)} of {cards.Length} owned · {cards.Count(card => card.Mastered)} mastered";
        ApplySpriteFilters();
    }

    /// <summary>
    /// Checkbox events that arrive before ready is set are ignored.
    /// </summary>
    private void SpriteFilterChanged(object sender, RoutedEventArgs e)
    {
        if (ready) ApplySpriteFilters();
    }

    private void ApplySpriteFilters()
    {
        // Filters each variant slot on a copy of the row, then drops any row whose four slots all
        // became null.
        var rows = collectionRows.Select(row => row with
        {
            Base = Filter(row.Base), Fortune = Filter(row.Fortune),
            Cursed = Filter(row.Cursed), LiquidGold = Filter(row.LiquidGold)
        }).Where(row => row.Base is not null || row.Fortune is not null || row.Cursed is not null || row.LiquidGold is not null).ToArray();
        SpriteCollectionRows.ItemsSource = rows;
        // The empty-state message shows when the filters leave no rows, as well as when there are
        // no collection rows at all.
        EmptySpriteCollection.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>An owned Sprite shows while Owned is ticked, a missing one while Missing is; one
    /// not yet mastered also needs Not mastered.</summary>
    private CollectionSprite? Filter(CollectionSprite? sprite) =>
        sprite is not null && (sprite.Owned ? OwnedSpritesFilter.IsChecked == true : MissingSpritesFilter.IsChecked == true)
            && (sprite.Mastered || NotMasteredSpritesFilter.IsChecked == true) ? sprite : null;
}
