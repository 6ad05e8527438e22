using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;


namespace FNReplayStats;

public partial class MainWindow : Window
{
    // a named group of reward cards
    private sealed partial record RewardGroup
    {
        private readonly IReadOnlyList<RewardCard> cards = Cards;
        public IReadOnlyList<RewardCard> Cards { get => cards; init => cards = value; }
    }

    // one sprite as earned in a match, optionally mastered or won through a Victory Royale
    private sealed record SpriteCard(string Name, ImageSource Icon, bool Mastered, bool ViaVictoryRoyale)
    {
        /// <summary>
        /// Suffixes stack in fixed order: both flags give "Name (Mastered) · Victory Royale".
        /// </summary>
        public string Description =>
            Name + (Mastered ? " (Mastered)" : "") + (ViaVictoryRoyale ? " · Victory Royale" : "");
    }

    // one entry of the sprite collection, numbered like a dex
    private sealed record CollectionSprite(string Name, int Number, ImageSource Icon, bool Owned, bool Mastered, bool Confirmed)
    {
        public string DexLabel => $"#{Number}";

        /// <summary>
        /// Mastered is tested before Owned, so a mastered sprite shows "Mastered" even if Owned is
        /// false; only neither flag gives "Missing".
        /// </summary>
        public string Status => Mastered ? "Mastered" : Owned ? "Owned" : "Missing";

        /// <summary>
        /// Reuses Status, so it follows the same precedence; Number 12, owned and confirmed gives
        /// "#12 Name · Owned (confirmed in-game)".
        /// </summary>
        public string Description =>
            $"#{Number} {Name} · {Status}" + (Confirmed ? " (confirmed in-game)" : "");
    }

    // one collection row: a sprite with its four variants
    private sealed record CollectionRow(string Name, string Rarity, CollectionSprite Base, CollectionSprite Fortune,
        CollectionSprite Cursed, CollectionSprite LiquidGold);

    // one replay a squad member appears in, already formatted for the list
    private sealed record MemberReplay(Match Match, string Name, string Played, string Mode, string Placement, string Kills);
}
