/*
 * Handles the main window's first render and its close, and defines the row and card records that
 * the match views bind to. Closing runs in two passes. The first close request is cancelled, and
 * playback, timers and background work are stopped. The replay monitor is then awaited, and Close
 * is called again, which the closing flag lets through. The nested records wrap a match,
 * participant or treasure reward and compute display strings, icons and brushes from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Panel = System.Windows.Controls.Panel;
using Point = System.Windows.Point;

namespace FNReplayStats;

public partial class MainWindow
{
	/// <summary>
	/// Checks for updates only after the window has first rendered, and only when automatic updates
	/// are turned on.
	/// </summary>
	async void WindowContentRendered(object? sender,EventArgs e){if(settings.AutoUpdate)await CheckForUpdates();}
	async void WindowClosing(object? sender,System.ComponentModel.CancelEventArgs e)
	{
		// The Close call at the end of this handler arrives here with closing already set, so that
		// second request goes through uncancelled.
		if(closing)
			return;
		// The close is held back so the monitor's asynchronous disposal can finish before the
		// window actually closes.
		e.Cancel=true;
		closing=true;
		playback.Stop();
		lifetime.Cancel();
		updateTimer.Stop();
		scanTimer.Stop();
		statusHideTimer.Stop();
		fullscreen?.Close();
		mapLoad?.Cancel();
		notifications.Dispose();
		// Disabling the window blocks input while the await below is still pending.
		IsEnabled=false;
		if(monitor!=null)
			await monitor.DisposeAsync();
		Close();
	}

	(Match,Participant?) Tracked(Match m)=>(m,m.Focus(settings.PlayerAccountId));
	/// <summary>
	/// True only for Battle Royale matches where the configured account's focused participant owns
	/// the replay and the branch resolves to a season.
	/// </summary>
	bool IsChestTrackedMatch(Match m) => ChestTracking.IsBattleRoyale(m.Mode) && m.Focus(settings.PlayerAccountId)?.Owner == true && ChestTracking.Season(m.Branch) is not null;
	/// <summary>
	/// Adds a new card when the index equals the child count and otherwise updates the existing
	/// card in place. Callers therefore fill indexes in order from 0.
	/// </summary>
	void UpdateMetric(Panel panel,int index,string label,string value,string icon,string color,string detail=""){if(index==panel.Children.Count)Metric(panel,label,value,icon,color,detail);else{var card=(MetricCard)panel.Children[index];card.Label=label;card.Value=value;card.Detail=detail;card.Foreground=ColorBrush(color);}}
	void PersonalMetric(string label,object? value,string icon,string color="#35E6FF")=>Metric(PersonalTiles,label,value?.ToString()??"—",icon,color,"");
	sealed record RosterEntry(Participant Player,string Outfit,ImageSource? OutfitIcon,string EliminationLine,bool EliminatedByOwner)
	{public string Name=>Player.Name;public string Type=>Player.Kind;public string TypeIcon=>Player.Npc?"ghost":Player.Bot?"robot":"user";public string Platform=>PlatformLabel(Player);public string PlatformIcon=>Platform.Length>0?FaIcon.Platform(Platform):"";public int? Team=>Player.Team;public int? Placement=>Analytics.RosterPlacement(Player);public bool IsOwner=>Player.Owner;public uint? Kills=>Player.Kills;public string AccountId=>Player.AccountId;}
	sealed record GameRow(Match Match,string Played,string Mode,string Placement,string Kills,string Duration,string Season,IReadOnlyList<RewardCard> TreasurePrizes,bool CrownVictory,IReadOnlyList<SpriteCard>? ExtractedSprites)
	{public string ShortSeason=>SeasonCatalog.ShortLabel(Season);public int? SpriteCount=>ExtractedSprites?.Count;public string Sprites=>SpriteCount?.ToString("N0")??"—";
		/// <summary>
		/// Shows at most two sprites, with mastered ones first. A null sprite list yields an empty
		/// sequence rather than null.
		/// </summary>
		public IEnumerable<SpriteCard> SpritePreview=>(ExtractedSprites is null?null:ExtractedSprites.OrderByDescending(sprite=>sprite.Mastered).Take(2))??Array.Empty<SpriteCard>();
		public string SpriteBreakdown=>ExtractedSprites is null?"Extraction data unavailable":ExtractedSprites.Count==0?"No extracted sprites recorded":string.Join("\n",ExtractedSprites.Select(s=>s.Description));
		public string Chests=>Match.ChestsTotal?.ToString("N0")??"—";
		public string ChestBreakdown=>Match.ChestCounts!=null?ChestTracking.Describe(Match.ChestCounts):"Opened chests from an older parser. Scan Replays to rebuild physical-source totals and types.";
		/// <summary>
		/// Placements 1 to 3 get dark text so it reads on the podium gradients. Any other text,
		/// such as a dash, fails to parse or falls outside that range and gets the theme colour.
		/// </summary>
		public string Name=>Match.DisplayName;public string PlacementColor=>int.TryParse(Placement,out var value)&&value>=1&&value<=3?"#241C12":SeasonThemes.Hex("#80BCC6");
	public Brush PlacementBackground
	{
		get
		{
			static Color ToColor(string value)=>(Color)ColorConverter.ConvertFromString(value);
			var (start,middle,end)=Placement switch
			{
				"1"=>("#A97115","#FFE6A0","#C49334"),
				"2"=>("#8C98A5","#F0F4FA","#A8B3C0"),
				"3"=>("#97562C","#EAC09A","#BD8052"),
				_=>("","","")
			};
			// Placements other than 1, 2 or 3 map to empty strings here and get a flat theme brush
			// instead of a gradient.
			if(start.Length==0)return SeasonThemes.Brush("#162E4F58");
			var stops=new GradientStopCollection{new GradientStop(ToColor(start),0),new GradientStop(ToColor(middle),0.5),new GradientStop(ToColor(end),1)};
			// The gradient runs diagonally from top-left to bottom-right, with the light colour at
			// the midpoint.
			return new LinearGradientBrush(stops,new Point(0,0),new Point(1,1));
		}
	}
	}
	/// <summary>
	/// Status reads as follows: 0 recorded matches gives Unconfirmed. 1 match gives the local
	/// replay date when one is known, and otherwise Found in 1 replay. 3 matches gives Found in 3
	/// replays. Description leaves out the id when it equals the name.
	/// </summary>
	sealed record RewardCard(TreasureReward Reward,ImageSource? Icon,int RecordedMatches,DateTime? ReplayDate)
	{public string Name=>Reward.Name;public string FallbackIcon=>Reward.Kind switch{"Outfit"=>"shirt","Back bling"=>"backpack","Pickaxe"=>"hammer","Jam track"=>"music","Loading screen"=>"image","Vehicle reward"=>"car-side",_=>"treasure-chest"};public bool Recorded=>RecordedMatches>0;public string Status=>RecordedMatches switch{0=>"Unconfirmed",1=>ReplayDate is{} date?"Found · "+LocalDisplay.DateTime(date):"Found in 1 replay",_=>$"Found in {RecordedMatches} replays"};public string Description=>Name==Reward.Id?Reward.Id:$"{Name} · {Reward.Id}";}
	sealed partial record RewardGroup(string Name,IReadOnlyList<RewardCard> Cards);
}
