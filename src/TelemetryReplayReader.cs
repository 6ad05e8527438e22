/*
 * Reads a replay through the ReplayReader callbacks and turns network traffic into per-player
 * timelines: inventory, equipped items, pickups and drops, chest searches, treasure prizes, Sprite
 * extractions, vitals, fatal hits, outfits and bus routes. While reading, the overrides store raw
 * channel, actor, pawn and player-state ids in private dictionaries and lists, keyed through the
 * actors map that channel opening fills; almost nothing is resolved to a player at that point.
 * ReceiveProperties aliases export groups to this project's parse shapes before the base parser
 * runs, so OnExportRead and OnNetDeltaRead receive typed exports. The public properties and
 * methods resolve ids through PlayerFor, which needs the pawn and player-state links, so their
 * results are complete only after parsing; they sort by replay time. Diagnostic lists fill only
 * when CaptureDiagnostics is set at construction.
 */
using System.Diagnostics.CodeAnalysis;
using FortniteReplayReader;
using FortniteReplayReader.Models.NetFieldExports;
using FortniteReplayReader.Models.NetFieldExports.AI;
using FortniteReplayReader.Models.NetFieldExports.RPC;
using FortniteReplayReader.Models.NetFieldExports.Weapons;
using Unreal.Core;
using Unreal.Core.Contracts;
using Unreal.Core.Models;
using Unreal.Core.Models.Enums;
using System.Text.Json;

namespace FNReplayStats;

/// <summary>
/// A replay body can contain events written by different game components. Parser fixes
/// allocate an exact format ALIAS group so each event shape is parsed independently
/// without changing the component's export index.
/// </summary>
public sealed class TelemetryReplayReader : ReplayReader
{
    /// <summary>
    /// Channel index to the actor GUID value opened on it. It is set in OnChannelOpened and removed
    /// at the end of OnChannelClosed. Nearly every callback uses it to turn an export's channel
    /// into an actor id, and most exports on channels without an entry are ignored.
    /// </summary>
    private readonly Dictionary<uint, uint> actors = [];
    /// <summary>
    /// Pawn actor id to its PlayerState GUID value, overwritten by every pawn update that carries a
    /// positive state. PlayerFor uses it as the second hop from a pawn to a player id, and
    /// ReceivedReplicatorBunch uses its keys to recognise player actors.
    /// </summary>
    private readonly Dictionary<uint,uint> pawnStates = [];
    /// <summary>
    /// Collects chest spawns, searches, destructions, container loot and fatal hits;
    /// ResolveDestructions runs in Cleanup before ChestHistory reads it.
    /// </summary>
    private readonly ChestLedger chestLedger=new();
    /// <summary>
    /// Keyed by channel, not actor, and cleared whenever a channel opens, so a reused channel index
    /// never carries the previous actor's chest type or class name.
    /// </summary>
    private readonly Dictionary<uint,string> containerTypes=[];
    private readonly Dictionary<uint,string> containerFamilies=[];
    /// <summary>
    /// Asset path compared with each exported NetGUID path in InternalLoadObject; a match records a
    /// tier-3 handler signal.
    /// </summary>
    private const string Tier3Handler="/DelilahTreasureHuntGameplay/Gameplay/Abilities/PrizeHandlers/GA_TreasureHandler_Generic";
    /// <summary>
    /// Container actor id to the merged prize state of that treasure chest, filled from
    /// TreasureChestPrize exports.
    /// </summary>
    private readonly Dictionary<uint,TreasurePrizeState> treasurePrizes=[];
    /// <summary>
    /// GUID value to the replay time of its first export; TryAdd keeps the earliest time when the
    /// same GUID is exported again.
    /// </summary>
    private readonly Dictionary<uint,double> tier3HandlerExports=[];
    /// <summary>
    /// Window in seconds that UnidentifiedTier3Rewards uses to let a named grant explain a handler
    /// signal.
    /// </summary>
    private const double NamedRewardFollowUpSeconds=2;
    /// <summary>
    /// PlayerState actor id to player id. Entries are written only when a player id is present.
    /// </summary>
    private readonly Dictionary<uint,int?> ids = [];
    /// <summary>
    /// PlayerState actor ids whose VictoryCrowns export reported HasWonRoyalRoyale.
    /// </summary>
    private readonly HashSet<uint> crownedWinners=[];
    /// <summary>
    /// PlayerState GUID values whose pawn looks like an NPC, either by pawn group path or by
    /// MangPlayerPawn type; NpcIds maps them to player ids.
    /// </summary>
    private readonly HashSet<uint> npcStates=[];
    /// <summary>
    /// Channel to the inventory id allocated by Owner. The entry is dropped only when the channel
    /// index opens again, so a later deletion delta on that channel can still find its item table.
    /// </summary>
    private readonly Dictionary<uint, long> inventoryChannels=[];
    /// <summary>
    /// Inventory id to the pawn or owner recorded by Owner; InventoryHistory resolves frames to
    /// players through it.
    /// </summary>
    private readonly Dictionary<long, uint?> inventoryOwners=[];
    /// <summary>
    /// Inventory id to its items keyed by net-delta element index, updated one element at a time.
    /// </summary>
    private readonly Dictionary<long, Dictionary<int, CarriedItem>> items=[];
    /// <summary>
    /// Each entry is a full sorted snapshot of one inventory after a change, not the single changed
    /// element.
    /// </summary>
    private readonly List<(double Time,long Id,List<CarriedItem>Items)> frames=[];
    public string ExportDiagnostics{get;private set;}="";
    /// <summary>
    /// Pairs of server world time and replay time taken from the same GameState export, so callers
    /// can convert between the two clocks.
    /// </summary>
    public List<(double World,double Replay)> ClockSamples{get;}=[];
    public List<string> SpriteDiagnostics{get;}=[];
    public List<string> ItemDiagnostics{get;}=[];
    public List<string> VitalDiagnostics{get;}=[];
    public bool CaptureDiagnostics{get;init;}
    /// <summary>
    /// Vital samples keyed by raw actor; the player id is filled only when Vitals is read.
    /// </summary>
    private readonly List<(uint Actor,VitalFrame Frame)>vitalFrames=[];
    /// <summary>
    /// Holds a close reason only while the closing bunch is being handled; see
    /// ReceivedSequencedBunch.
    /// </summary>
    private readonly Dictionary<uint,ChannelCloseReason> closeReasons=[];
    /// <summary>
    /// Filled only with diagnostics on, once per weapon update whose item starts with ESD_.
    /// </summary>
    private readonly List<(double Time,uint Actor,uint?Pawn,string Item)>spriteWeapons=[];
    // The Backpack archetype can be replaced by an actor of another type. Its
    // visible owner is therefore an independent relationship, not an extension
    // of the actor identity.
    private readonly Dictionary<uint,(uint Pawn,string Item)>ownedSprites=[];
    /// <summary>
    /// Snapshot of all Sprites one pawn owns, added by SpriteChanged for each pawn whose set
    /// changed.
    /// </summary>
    private readonly List<(double Time,uint Pawn,List<OwnedSprite>Items)>spriteFrames=[];
    /// <summary>
    /// Collects deposits, backpacks, cues and portable channel timings; ExtractedSprites queries it
    /// per player.
    /// </summary>
    private readonly SpriteExtractionLedger spriteExtractions=new();
    /// <summary>
    /// Lookup table indexed by pawn AssetIndices in Outfits; replaced by the latest non-empty
    /// TrackedCosmetics or Mappings from GameState, and read only when Outfits is evaluated.
    /// </summary>
    private ItemDefinition[]cosmetics=[];
    /// <summary>
    /// First non-empty asset index array per pawn; later arrays for the same pawn are ignored.
    /// </summary>
    private readonly Dictionary<uint,int[]>pawnAssets=[];
    /// <summary>
    /// Pawn actor to primary assets merged by array position, so an update that leaves an index
    /// null keeps the earlier asset at that index.
    /// </summary>
    private readonly Dictionary<uint,Dictionary<int,PlayerPawn>>primaryAssets=[];
    /// <summary>
    /// First Aircraft export per channel; later exports on the same channel are ignored.
    /// </summary>
    private readonly Dictionary<uint,Aircraft>aircraft=[];
    private readonly HashSet<string> weaponNames = [];
    /// <summary>
    /// Weapon actor id to merged item name, owner, loaded ammo and item count. Each update keeps
    /// the stored value of any field it does not carry.
    /// </summary>
    private readonly Dictionary<uint,(string?Item,uint?Owner,int? Loaded,int?Count)>weapons=[];
    /// <summary>
    /// Added only when an owned item's count changes; InventoryHistory reads it as quantity-only
    /// evidence.
    /// </summary>
    private readonly List<(double Time,uint Owner,uint Weapon,string Item,int Count)>quantityFrames=[];
    private readonly List<(double Time,uint Owner,uint Weapon,string Item,string Reason)>removals=[];
    /// <summary>
    /// Pawn actor to the weapon actor it currently holds; a zero weapon is stored too and later
    /// reported as an empty hand.
    /// </summary>
    private readonly Dictionary<uint,uint> equipped=[];
    /// <summary>
    /// Written both when a pawn switches weapon and when the held weapon's ammo or count changes,
    /// so one weapon can appear in many consecutive frames.
    /// </summary>
    private readonly List<(double Time,uint Pawn,uint Weapon,int?Loaded,int?Count)>equippedFrames=[];
    /// <summary>
    /// Shooter is the actor of the channel that carried the damage cue, or 0 when that channel has
    /// no actor.
    /// </summary>
    private readonly List<(double Time,uint Victim,uint Weapon,uint Shooter,FVector? Locator)> fatalHits=[];
    /// <summary>
    /// Pawn actor to a character asset from its cosmetic loadout; stateOutfits is keyed by
    /// PlayerState actor instead.
    /// </summary>
    private readonly Dictionary<uint,string>componentOutfits=[];
    private readonly Dictionary<uint,string>stateOutfits=[];
    /// <summary>
    /// Pickup actor to merged pickup fields and the flags that make each transfer emit once.
    /// </summary>
    private readonly Dictionary<uint,PickupState>pickups=[];
    private readonly List<(double Time,uint Owner,string Item,string Action,int? Count)>transfers=[];
    /// <summary>
    /// Becomes true once any chest group carries both search fields; until then ChestsOpened and
    /// ChestCounts return null.
    /// </summary>
    private bool chestSearchSupported;
    /// <summary>
    /// Recorder's PlayerState GUID from the latest GameState that named one.
    /// </summary>
    private uint? recorderState;
    /// <summary>
    /// Set by the extractor cooldown path, the extraction chest and shrine groups, and
    /// self-extraction cues; it lets ExtractedSprites return an empty list instead of null.
    /// </summary>
    private bool observedExtractionTelemetry;
    /// <summary>
    /// Replay time of the first GameState that names a winner; later winners do not move it.
    /// </summary>
    private double? matchWonTime;
    private int weaponUpdates;
    private int modernInventoryUpdates;
    /// <summary>
    /// Fallback bus route from GameState, used by BusFlights only when no Aircraft export yields a
    /// route.
    /// </summary>
    private FVector? busStart;
    private FRotator? busRotation;
    private float? busSpeed, busDuration, busTime;
    /// <summary>
    /// Always parses in full mode.
    /// </summary>
    public TelemetryReplayReader():base(null,ParseMode.Full){}

    /// <summary>
    /// Lets the base resolve the GUID first, then checks only exported GUID bunches whose path is
    /// already cached. Three asset paths act as event markers, each stamped with the current replay
    /// time: the tier-3 prize handler, and the portable extractor channel and cooldown effects. The
    /// GUID is returned unchanged.
    /// </summary>
    public override NetworkGUID InternalLoadObject(FArchive archive,bool isExportingNetGUIDBunch,int internalLoadObjectRecursionCount=0)
    {
        NetworkGUID guid=base.InternalLoadObject(archive,isExportingNetGUIDBunch,internalLoadObjectRecursionCount);
        if(isExportingNetGUIDBunch && _netGuidCache.TryGetPathName(guid.Value,out var path))
        {
            switch(path)
            {
                case Tier3Handler:
                    tier3HandlerExports.TryAdd(guid.Value,time);
                    if(CaptureDiagnostics)SpriteDiagnostics.Add($"{time:0.000}s TIER 3 HANDLER");
                    break;
                case "/ExtractionRelicExtractor/Gameplay/GE_ExtractionRelicExtractor_Channel":
                    spriteExtractions.ObservePortableChannel(time);
                    if(CaptureDiagnostics)SpriteDiagnostics.Add($"{time:0.000}s PORTABLE CHANNEL");
                    break;
                // Only the cooldown, not the channel effect, marks extraction telemetry as
                // observed.
                case "/ExtractionRelicExtractor/Gameplay/GE_ExtractionRelicExtractor_Cooldown":
                    observedExtractionTelemetry=true;
                    spriteExtractions.ObservePortableCooldown(time);
                    if(CaptureDiagnostics)SpriteDiagnostics.Add($"{time:0.000}s PORTABLE COOLDOWN");
                    break;
            }
        }
        return guid;
    }

    /// <summary>
    /// True only when the header branch contains "Release-43." in any case; a missing branch makes
    /// the null-conditional yield null, which does not equal true.
    /// </summary>
    private bool KnownHealthLayout=>Replay.Header.Branch?.Contains("Release-43.",StringComparison.OrdinalIgnoreCase)==true;

    /// <summary>
    /// Stores the close reason by channel before the base handles the bunch, because
    /// OnChannelClosed looks it up to tell a destroyed actor from other closes. The finally removes
    /// it even when the base throws, so a later bunch on a reused channel index cannot read a stale
    /// reason.
    /// </summary>
    public override bool ReceivedSequencedBunch(DataBunch bunch)
    {
        if(bunch.bClose)closeReasons[bunch.ChIndex]=bunch.CloseReason;
        try
        {
            return base.ReceivedSequencedBunch(bunch);
        }
        finally
        {
            if(bunch.bClose)closeReasons.Remove(bunch.ChIndex);
        }
    }

    /// <summary>
    /// The rebinding below happens before the base call at the end, so it already applies to the
    /// properties in this bunch.
    /// </summary>
    public override bool ReceivedReplicatorBunch(
        DataBunch bunch,
        FBitArchive archive,
        uint? repObject,
        bool hasLayout)
    {
        // Map only the generic HealthSet object of a known player actor, and only
        // under the pinned Season-43 branch.
        if(KnownHealthLayout
            && repObject.HasValue
            && _netGuidCache.TryGetPathName(repObject.Value,out var path)
            && path=="HealthSet"
            && actors.TryGetValue(bunch.ChIndex,out var actor))
        {
            // Only bind the exact object after its type has been established.
            if(pawnStates.ContainsKey(actor) || ids.ContainsKey(actor))
                _netGuidCache.BindNetFieldExportGroup(repObject.Value,"/Script/FortniteGame.FortRegenHealthSet");
        }
        // Diagnostic only, capped at 800 entries so long matches do not grow the list without
        // bound.
        if(CaptureDiagnostics
            && repObject.HasValue
            && _netGuidCache.TryGetPathName(repObject.Value,out var objectPath)
            && objectPath.Contains("HealthSet")
            && VitalDiagnostics.Count<800)
        {
            VitalDiagnostics.Add($"{time:0.000}s HEALTH OBJECT actor={actors.GetValueOrDefault(bunch.ChIndex)} path={objectPath} resolved={_netGuidCache.GetNetFieldExportGroup(repObject)?.PathName} layout={hasLayout}");
        }
        return base.ReceivedReplicatorBunch(bunch,archive,repObject,hasLayout);
    }

    /// <summary>
    /// Chooses the parse shape of each group by aliasing it before the base reads properties, then
    /// routes Sprite-related exports on known actor channels to the extraction ledger. Returning
    /// false with a null export skips the base entirely for health groups on other builds.
    /// </summary>
    public override bool ReceiveProperties(
        FBitArchive archive,
        NetFieldExportGroup group,
        uint channel,
        [NotNullWhen(true)] out INetFieldExportGroup? export,
        bool enablePropertyChecksum=true,
        bool netDeltaUpdate=false)
    {
        // Class name after the last dot: "/Game/A/B.BP_X_C" gives "BP_X_C". With no dot,
        // LastIndexOf returns -1 and the slice starts at 0, keeping the whole path.
        string type=group.PathName[(group.PathName.LastIndexOf('.')+1)..];
        switch(type)
        {
            case "BP_ExtractionSite_Chest_Relic_C":
                observedExtractionTelemetry=true;
                _netFieldParser.AliasGroup(group.PathName,"FNReplayStats.SpriteExtractionChest");
                break;
            // Sprite's sacrificed backpack is a recorded body record, separate
            // from the pawn's weapon inventory and from generic GameplayCue.
            case "BP_ExtractionBackpack_Sprite_C":
                _netFieldParser.AliasGroup(group.PathName,"FNReplayStats.SpriteBackpack");
                break;
            // Sprite's server-granted extraction channel. Its later cube RPCs
            // identify that an authoritative add is a self-extraction.
            case "BGA_SpriteExtraction_ExtractionShrine_Ch7MS_C":
                observedExtractionTelemetry=true;
                break;
        }
        // Returns a chest type for recognised container groups and null for all others.
        string? actorType=ChestTracking.Type(group.PathName);
        if(actorType is not null)
        {
            // Only the two fields whose presence defines the searchable-chest
            // class mark chest searches as supported.
            _netFieldParser.AliasGroup(group.PathName,"FNReplayStats.ChestSearch");
            // Recorded per channel for OnExportRead, which pairs ChestSearch exports with this
            // type and class.
            containerTypes[channel]=actorType;
            containerFamilies[channel]=type;
            if(group.NetFieldExports.Any(f=>f?.Name=="SearchingPawn") && group.NetFieldExports.Any(f=>f?.Name=="bAlreadySearched")) chestSearchSupported=true;
        }
        // Treasure Box, Treasure Chest and Sprite Invasion Point/Chest share one
        // prize handler but do not share every field. Open their common save, count
        // and loot data without interpreting the HeroState/AbilityState members.
        if(type is "BGA_DelilahTreasureHuntAnimatedChest_C" or "BGA_DelilahTreasureHuntAnimatedChest_Rare_C" or "BGA_DelilahTreasureHuntAnimatedChest_Sprite_C")
            _netFieldParser.AliasGroup(group.PathName,"FNReplayStats.TreasureChestPrize");
        // Bind the health-state groups only when the replay is a released Season-43
        // build. A layout/schema mismatch must leave health absent instead of
        // transporting the neighbouring vitals block and printing false values.
        if(group.PathName is "/Script/FortniteGame.FortHealthSet"
            or "/Script/FortniteGame.FortRegenHealthSet"
            && !KnownHealthLayout)
        {
            // The pattern "A or B" binds before &&, so this fires for either health group on any
            // non-Release-43 build; the base parser is not called for it and no health export
            // results.
            export=null;
            return false;
        }
        // FortHealthSet is parsed with the regen set's shape, so both arrive as the same export
        // type that RecordHealthSet reads.
        if(group.PathName=="/Script/FortniteGame.FortHealthSet")
            _netFieldParser.AliasGroup(group.PathName,"/Script/FortniteGame.FortRegenHealthSet");
        // Any group carrying both WeaponData and Instigator is parsed as a weapon, whatever its
        // class name.
        if(group.NetFieldExports.Any(f=>f?.Name=="WeaponData")
            && group.NetFieldExports.Any(f=>f?.Name=="Instigator"))
            _netFieldParser.AliasGroup(group.PathName,"FNReplayStats.Weapon");
        // Likewise any group with PlayerState and CurrentWeapon gets the player-pawn shape, so
        // pawn variants under other paths reach the PlayerPawn handling below and in OnExportRead.
        if(group.NetFieldExports.Any(f=>f?.Name=="PlayerState") &&
            group.NetFieldExports.Any(f=>f?.Name=="CurrentWeapon"))
            _netFieldParser.AliasGroup(group.PathName,"/Game/Athena/PlayerPawn_Athena.PlayerPawn_Athena_C");
        // Runs after every alias above, so the alias decides which export type comes back.
        bool value=base.ReceiveProperties(
            archive,
            group,
            channel,
            out export,
            enablePropertyChecksum,
            netDeltaUpdate);
        // Observing local portable-extractor presentation cannot depend on the
        // final replay result carrying the client's own PlayerState link. UI/cue
        // records are local GameplayCues handled by that client directly.
        if(value && actors.TryGetValue(channel,out uint spriteActor))
        {
            // A deposit records the extractor chest owner and item name against this channel's
            // actor at the current time.
            if(export is SpriteExtractionChest deposit)
            {
                spriteExtractions.ObserveDeposit(spriteActor,time,deposit.Owner,deposit.Definition?.Name);
                if(CaptureDiagnostics)
                    SpriteDiagnostics.Add($"{time:0.000}s DEPOSIT actor={spriteActor} chest={deposit.Owner} item={deposit.Definition?.Name}");
            }
            if(export is SpriteBackpack backpack)
            {
                spriteExtractions.ObserveBackpack(spriteActor,time,backpack.Pawn,backpack.Definition?.Name,backpack.MaxLevel);
                if(CaptureDiagnostics)
                    SpriteDiagnostics.Add($"{time:0.000}s BACKPACK actor={spriteActor} pawn={backpack.Pawn} player={PlayerFor(backpack.Pawn)} item={backpack.Definition?.Name} max={backpack.MaxLevel}");
            }
            // Cue tags are matched exactly for the ledger; only the diagnostic filter uses
            // case-insensitive substrings.
            if(export is GameplayCue cue)
            {
                if(CaptureDiagnostics)
                {
                    string? tag=cue.GameplayCueTag?.TagName;
                    if(tag is not null && (
                        tag.Contains("Sprite",StringComparison.OrdinalIgnoreCase)
                        || tag.Contains("Extraction",StringComparison.OrdinalIgnoreCase)
                        || tag.Contains("Treasure",StringComparison.OrdinalIgnoreCase)
                        || tag.Contains("Gizmo",StringComparison.OrdinalIgnoreCase)
                        || tag.Contains("Prize",StringComparison.OrdinalIgnoreCase)))
                        SpriteDiagnostics.Add($"{time:0.000}s CUE actor={spriteActor} player={PlayerFor(spriteActor)} tag={tag}");
                }
                if(cue.GameplayCueTag?.TagName=="GameplayCue.Extraction.Player.Relic.Deposit")
                    spriteExtractions.ObserveCue(time,spriteActor);
                if(cue.GameplayCueTag?.TagName=="GameplayCue.Extraction.Held.Start")
                    spriteExtractions.ObserveHeldStart(time,spriteActor);
                // Ch7 spray itself awards the same invisible-Sprite count as
                // every other owned source; unlike a portable cube there is no
                // paired deposit actor to suppress.
                string? selfCube=cue.GameplayCueTag?.TagName switch
                {
                    "GameplayCue.SpriteBoons.StarterPack.Explode"=>"ESD_TreasureMapSprite",
                    "GameplayCue.SpriteBoons.StarLight.Explode"=>"ESD_StarLightSprite",
                    _=>null
                };
                if(selfCube is not null)
                {
                    observedExtractionTelemetry=true;
                    spriteExtractions.ObserveSelfExtractionCue(time,spriteActor,selfCube);
                }
            }
        }
        // Capped at 300 entries; the export is serialised with its runtime type so every field of
        // the concrete class appears.
        if(CaptureDiagnostics && group.PathName.Contains("HealthSet")
            && VitalDiagnostics.Count<300)
            VitalDiagnostics.Add($$"""
            {{time:0.000}}s health group={{group.PathName}} actor={{actors.GetValueOrDefault(channel)}} delta={{netDeltaUpdate}} result={{value}} type={{export?.GetType().Name}}: {{JsonSerializer.Serialize(export,export?.GetType() ?? typeof(object))}}
            """);
        // Runs for every channel, including channels without a known actor, since only the
        // player-state link is needed.
        if(export is PlayerPawn p && p.PlayerState is uint state)
        {
            // Native directory indexes can shift within Season 43; a named
            // family match cannot.
            if(group.PathName.Contains("/MANG/",StringComparison.OrdinalIgnoreCase)
                || group.PathName.Contains("NPC",StringComparison.OrdinalIgnoreCase)
                || group.PathName.Contains("Boss",StringComparison.OrdinalIgnoreCase))
                npcStates.Add(state);
        }
        return value;
    }

    /// <summary>
    /// Calls the base first, then records the actor and clears per-channel inventory and container
    /// entries left by a previous actor on the same index. The chest ledger gets a spawn for every
    /// actor, with its cached path and starting location when the channel has them.
    /// </summary>
    protected override void OnChannelOpened(uint channel,NetworkGUID actor)
    {
        base.OnChannelOpened(channel,actor);
        if(actor is not null)actors[channel]=actor.Value;
        inventoryChannels.Remove(channel);
        containerTypes.Remove(channel);
        containerFamilies.Remove(channel);
        if(actor is not null)
        {
            _netGuidCache.TryGetPathName(actor.Value,out var type);
            var start=Channels[(int)channel]?.Actor?.Location;
            chestLedger.Spawn(actor.Value,time,type,start is null?null:new Position(start.X,start.Y,start.Z));
        }
    }

    /// <summary>
    /// Every check below needs this channel's actor id, so they run before the actors entry is
    /// removed; the base is called last.
    /// </summary>
    protected override void OnChannelClosed(uint channel,NetworkGUID actor)
    {
        // Destroyed now, not at replay end. REMOVAL then unambiguously means the
        // slot disappeared; never infer in Cleanup whether a still-live actor had
        // merely been evicted from the over-large legacy door/container ledger.
        if(closeReasons.TryGetValue(channel,out ChannelCloseReason close)
           && close==ChannelCloseReason.Destroyed
           && actors.TryGetValue(channel,out uint destroyed))
        {
            chestLedger.ActorDestroyed(destroyed,time);
            if(spriteExtractions.ObserveBackpackDestroyed(destroyed,time) && CaptureDiagnostics)
                SpriteDiagnostics.Add($"{time:0.000}s BACKPACK DESTROYED actor={destroyed}");
        }
        // This is observable equipment removal-- de-equip, consume, place, drop
        // or replace. Do not call every Fortnite consumable uses-- potions have
        // second and third uses. They remain visible as inventory count changes.
        if(actors.TryGetValue(channel,out uint weaponActor)
           && closeReasons.TryGetValue(channel,out ChannelCloseReason weaponClose)
           && weaponClose==ChannelCloseReason.Destroyed
           && weapons.TryGetValue(weaponActor,out var closingItem)
           && closingItem.Owner is uint removalOwner
           && removalOwner>0
           && closingItem.Item is string closingId
           && !closingId.StartsWith("ESD_"))
            removals.Add((time,removalOwner,weaponActor,closingId,"Item actor explicitly destroyed · reason for removal not inferred"));
        // Diagnostic trace for items whose name contains "Apple_X"; the reason prints as the enum
        // default when no close reason was recorded.
        if(CaptureDiagnostics && actors.TryGetValue(channel,out uint appleActor) && weapons.TryGetValue(appleActor,out var appleItem) && (appleItem.Item?.Contains("Apple_X")??false))
            ItemDiagnostics.Add($"{time:0.000}s APPLE CLOSE actor={appleActor} player={PlayerFor(appleItem.Owner)} reason={closeReasons.GetValueOrDefault(channel)}");
        // A null owner clears any Sprite this actor owned, which adds a snapshot for the former
        // owner without it.
        if(actors.TryGetValue(channel,out uint closed))
        {
            SpriteChanged(closed,null,null);
            actors.Remove(channel);
        }
        base.OnChannelClosed(channel,actor);
    }

    /// <summary>
    /// Calls the base first, then tests the export against every handled type in turn; one export
    /// can feed several branches, such as a FortPlayerState giving both vitals and a player id.
    /// </summary>
    protected override void OnExportRead(uint channel,INetFieldExportGroup export)
    {
        base.OnExportRead(channel,export);
        if(export is VictoryCrowns{HasWonRoyalRoyale:true}
           && actors.TryGetValue(channel,out uint crowned))
            crownedWinners.Add(crowned);
        if(export is TreasureChestPrize treasure
           && actors.TryGetValue(channel,out uint container))
        {
            // Creates the state on first sight of the container.
            var prize=treasurePrizes.GetValueOrDefault(container) ?? (treasurePrizes[container]=new());
            if(treasure.OpeningPawn is > 0)prize.Pawn=treasure.OpeningPawn;
            // ??= keeps the first successful time; later success updates do not move it.
            if(treasure.Success==true)prize.SuccessTime??=time;
            // An update without PrizeId keeps the earlier id.
            prize.Id=treasure.PrizeId?.Value ?? prize.Id;
        }
        // Only channels tagged as chests in ReceiveProperties have a container type, so
        // ChestSearch exports elsewhere are dropped.
        if(export is ChestSearch{ } searched && actors.TryGetValue(channel,out uint chest) && containerTypes.TryGetValue(channel,out string? containerType))
            chestLedger.Observe(chest,containerType,time,searched.AlreadySearched,searched.SearchingPawn,searched.Destroyed,searched.Location is null?null:new Position(searched.Location.X,searched.Location.Y,searched.Location.Z),containerFamilies.GetValueOrDefault(channel),searched.LootTier);
        // Health sets also arrive as net deltas; both routes share RecordHealthSet.
        if(export is HealthSet health)
            RecordHealthSet(channel,health);
        if(export is FortPlayerState player && actors.TryGetValue(channel,out uint playerActor))
            RecordVitals(playerActor,player.CurrentHealth,player.MaxHealth,player.CurrentShield,player.MaxShield,player.CurrentOvershield,player.MaxOvershield);
        if(CaptureDiagnostics && export is FortPlayerState direct && (direct.CurrentHealth is not null || direct.CurrentOvershield is not null))
            VitalDiagnostics.Add($"{time:0.000}s DIRECT state={actors.GetValueOrDefault(channel)} health={direct.CurrentHealth} shield={direct.CurrentShield} overshield={direct.CurrentOvershield}");
        if(CaptureDiagnostics && export is HealthSet healthSet && VitalDiagnostics.Count<300)
            VitalDiagnostics.Add($"{time:0.000}s actor={actors.GetValueOrDefault(channel)} player={PlayerFor(actors.GetValueOrDefault(channel))} {JsonSerializer.Serialize(healthSet)}");
        if(CaptureDiagnostics && export is ExtractableItemData extractable)
            SpriteDiagnostics.Add($"{time:0.000}s component channel={channel} actor={actors.GetValueOrDefault(channel)} player={PlayerFor(actors.GetValueOrDefault(channel))} item={extractable.ItemDefinition?.Name}");
        if(CaptureDiagnostics && export is InventoryReplicator replicator)
            SpriteDiagnostics.Add($"{time:0.000}s inventory channel={channel} actor={actors.GetValueOrDefault(channel)} owner={replicator.Owner} root={replicator.RootInventory}");

        // Merges pickup updates into one state per actor, keeping earlier values for absent
        // fields. Example: an update with an item and DroppedBy 12 emits one "Dropped" for pawn
        // 12; a later update with bPickedUp true and PickupTarget 30 emits one "Picked up" for
        // pawn 30; repeats emit nothing more.
        if(export is FortPickup pickup && actors.TryGetValue(channel,out uint pickupId))
        {
            // A fresh picked-up actor does not retain its container-loot bool.
            // Record the container origin only while bTossedFromContainer is true.
            if(!pickups.TryGetValue(pickupId,out var state))pickups[pickupId]=state=new();
            // Container loot is recorded once per pickup actor, only while bTossedFromContainer is
            // true, the owner is positive and the channel actor has a location.
            if(!state.ContainerLootObserved && pickup.bTossedFromContainer==true && pickup.Owner is > 0 && Channels[(int)channel]?.Actor?.Location is { } at)
            {
                state.ContainerLootObserved=true;
                chestLedger.ContainerLoot(pickup.Owner.Value,time,new Position(at.X,at.Y,at.Z));
            }
            state.Item=pickup.ItemDefinition?.Name ?? state.Item;
            state.Count=pickup.Count ?? state.Count;
            state.Target=pickup.PickupTarget ?? state.Target;
            state.DroppedBy=pickup.PawnWhoDroppedPickup ?? state.DroppedBy;
            state.Picked=pickup.bPickedUp ?? state.Picked;
            if(state.Item is {} dropped && state.DroppedBy is > 0 && !state.DropEmitted)
            {
                transfers.Add((time,state.DroppedBy.Value,dropped,"Dropped",state.Count));
                state.DropEmitted=true;
            }
            if(state.Picked && state.Item is {} picked && state.Target is > 0 && !state.PickupEmitted)
            {
                transfers.Add((time,state.Target.Value,picked,"Picked up",state.Count));
                state.PickupEmitted=true;
            }
        }

        // The update is merged into weapons before anything else reads it, so later lines use
        // weapons[weaponActor] rather than the partial export.
        if(export is BaseWeapon weapon && actors.TryGetValue(channel,out uint weaponActor))
        {
            weaponUpdates++;
            if(weapon.WeaponData?.Name is {}weaponName)weaponNames.Add(weaponName);
            _=weapons.TryGetValue(weaponActor,out var existing);
            // Owner prefers the replicated Owner GUID, then Instigator, then the stored owner. The
            // old count in existing is taken before this write, so the check below compares
            // against it: stored 3 then ItemCount 2 adds a frame of 2, and a repeated 2 adds none.
            weapons[weaponActor]=(weapon.WeaponData?.Name ?? existing.Item,weapon.Owner?.Value ?? weapon.Instigator ?? existing.Owner,weapon.AmmoCount ?? existing.Loaded,weapon.ItemCount ?? existing.Count);
            // Only an owned item establishes an inventory quantity change.
            if(weapon.ItemCount is >= 0 && weapon.ItemCount!=existing.Count
                && weapons[weaponActor].Owner is > 0
                && weapons[weaponActor].Item is {} inventoryItem)
                quantityFrames.Add((time,weapons[weaponActor].Owner!.Value,weaponActor,inventoryItem,weapon.ItemCount.Value));
            if(CaptureDiagnostics && weapons[weaponActor].Item is string updatedItem && updatedItem.Contains("Apple_X"))
                ItemDiagnostics.Add($"{time:0.000}s APPLE UPDATE actor={weaponActor} player={PlayerFor(weapons[weaponActor].Owner)} owner={weapon.Owner?.Value} ammo={weapon.AmmoCount} instigator={weapon.Instigator} equip={weapon.bIsEquippingWeapon}");
            // Every update reports ownership to SpriteChanged, which ignores repeats of the same
            // owner and item.
            SpriteChanged(weaponActor,weapons[weaponActor].Owner,weapons[weaponActor].Item);
            if(CaptureDiagnostics && weapons[weaponActor].Item is string sprite && sprite.StartsWith("ESD_"))
                spriteWeapons.Add((time,weaponActor,weapons[weaponActor].Owner,sprite));
            // Re-emits an equipped frame for each pawn holding this weapon, carrying the updated
            // ammo and count.
            foreach(var eq in equipped.Where(p=>p.Value==weaponActor))
                equippedFrames.Add((time,eq.Key,weaponActor,weapons[weaponActor].Loaded,weapons[weaponActor].Count));
        }
        // Player kill cues keep shooter, victim actor and weapon actor for FatalWeapon; the ledger
        // also gets the hit when an impact location is present.
        if(export is BatchedDamageCues{bIsFatal:true,HitActor:{} hitActor,SourceWeapon:{} sourceWeapon} fatalCue)
        {
            uint shooter = actors.GetValueOrDefault(channel);
            fatalHits.Add((time,hitActor,sourceWeapon,shooter,fatalCue.Location));
            var impact=fatalCue.Location;
            if(impact is not null)chestLedger.RecordFatalHit(shooter,hitActor,time,new Position(impact.X,impact.Y,impact.Z));
        }
        if(export is BatchedDamageCues{NonPlayerbIsFatal:true,NonPlayerHitActor:{} npcHitActor} npcCue)
        {
            // NPCs are hostile but not Players, so they must not write Killer/Victim telemetry.
            uint shooter = actors.GetValueOrDefault(channel);
            if(npcCue.NonPlayerLocation is{} impactLocation)chestLedger.RecordFatalHit(shooter,npcHitActor,time,new Position(impactLocation.X,impactLocation.Y,impactLocation.Z));
        }
        // Only CID_ or Character_ assets count; a later matching slot in the same loadout
        // overwrites an earlier one.
        if(export is CosmeticLoadout{ Slots: { } slots } && actors.TryGetValue(channel,out uint wearer))
            foreach(var slot in slots)
                if(slot?.AssetName is {} assetName && (assetName.StartsWith("CID_",StringComparison.OrdinalIgnoreCase)||assetName.StartsWith("Character_",StringComparison.OrdinalIgnoreCase)))
                    componentOutfits[wearer]=assetName;
        if(export is InventoryReplicator inventoryReplicator && inventoryReplicator.RootInventory is not null)
            modernInventoryUpdates++;
        // matchWonTime is set once, by the first GameState naming a positive winning player state
        // or team.
        if(export is GameState gameState)
        {
            // Authored ZoneState/GameState values name the authoritative actors.
            // Do not infer a winner from a player reaching Victory-crown gameplay.
            if(matchWonTime is null && ((gameState.WinningPlayerState?.Value is > 0)||(gameState.WinningTeam is>0)))
            {
                matchWonTime=time;
                if(CaptureDiagnostics)SpriteDiagnostics.Add($"{time:0.000}s WINNER state={gameState.WinningPlayerState?.Value} team={gameState.WinningTeam}");
            }
            if(gameState.RecorderPlayerState?.Value is > 0)
                recorderState=gameState.RecorderPlayerState.Value;
            // Preserve the server's Unreal clock and the exact match clock at
            // the same record.
            if((gameState.ReplicatedWorldTimeSecondsDouble ?? gameState.ReplicatedWorldTimeSeconds) is double world)
                ClockSamples.Add((world,CurrentReplayTimeSeconds));
            // The server state names an outfit even when this opponent's pawn does not
            // carry the component shown above or an actor-link initialises late.
            if(gameState.TrackedCosmetics is{Length:>0})cosmetics=gameState.TrackedCosmetics;
            // Checked after TrackedCosmetics, so when both are non-empty in one export, Mappings
            // wins.
            if(gameState.Mappings is{Length:>0})cosmetics=gameState.Mappings;
            if(gameState.FlightStartLocation is {} loc)busStart=loc;
            if(gameState.FlightStartRotation is {} rot)busRotation=rot;
            if(gameState.FlightSpeed is {} speed)busSpeed=speed;
            if(gameState.TimeTillFlightEnd is {} flightDuration)busDuration=flightDuration;
            if(gameState.AircraftStartTime is {} flightTime)busTime=flightTime;
        }
        if(export is Aircraft flown && !aircraft.ContainsKey(channel))
            aircraft[channel]=flown;
        // Inventory exports only register ownership here; their items are handled element by
        // element in OnNetDeltaRead.
        if(export is FortInventory inventory)
            Owner(channel,inventory);
        if(export is FortPlayerState playerState && actors.TryGetValue(channel, out uint stateActor))
        {
            // Prefers PlayerId, cast from uint to int; otherwise PlayerID is used.
            int? playerId=playerState.PlayerId is uint stateId?(int)stateId:playerState.PlayerID;
            if(playerId.HasValue)ids[stateActor]=playerId;
            if(playerState.CachedLoadoutCharacterUngated?.Name is { } characterAsset)
                stateOutfits[stateActor]=characterAsset;
        }
        if(export is PlayerPawn pawn && actors.TryGetValue(channel,out uint pawnActor))
        {
            if(pawn.PlayerState is uint ps && ps>0)
            {
                // A new pawn for an already linked player state is marked in the
                // vital timeline.
                if(!pawnStates.ContainsKey(pawnActor) && pawnStates.Any(p=>p.Value==ps))
                    vitalFrames.Add((pawnActor,new VitalFrame(time,null,null,null,null,null,null,null,true)));
                pawnStates[pawnActor]=ps;
                if(pawn is MangPlayerPawn)npcStates.Add(ps);
            }
            if(pawn.AssetIndices is { Length:>0 } && !pawnAssets.ContainsKey(pawnActor))
                pawnAssets[pawnActor]=pawn.AssetIndices;
            if(pawn.PrimaryAssets is not null)
            {
                if(!primaryAssets.TryGetValue(pawnActor,out var assets))primaryAssets[pawnActor]=assets=[];
                for(int assetIndex=0;assetIndex<pawn.PrimaryAssets.Length;assetIndex++)
                    if(pawn.PrimaryAssets[assetIndex] is {} asset)assets[assetIndex]=asset;
            }
            // Every update carrying CurrentWeapon adds a frame, with ammo and count read from
            // weapons at this moment, or null when that weapon actor has not been seen yet.
            if(pawn.CurrentWeapon is uint currentWeapon)
            {
                equipped[pawnActor]=currentWeapon;
                equippedFrames.Add((time,pawnActor,currentWeapon,weapons.TryGetValue(currentWeapon,out var assigned)?assigned.Loaded:null,weapons.TryGetValue(currentWeapon,out assigned)?assigned.Count:null));
            }
        }
    }

    /// <summary>Return one server-owned component link only from its owner channel.</summary>
    private long Owner(uint channel, FortInventory inventory)
    {
        // A channel keeps the first id allocated for it. Unlinked channels get 0x10000000000 plus
        // the channel index, which is larger than any uint actor id, so the two kinds cannot
        // collide: channel 5 gives 1099511627781.
        if(!inventoryChannels.TryGetValue(channel,out long id))
        {
            // A first observation can be a partial delta. For an unlinked component,
            // its actor scopes ordinary child items.
            inventoryChannels[channel]=id=actors.TryGetValue(channel,out uint actor)?actor:0x10000000000L+channel;
        }
        // ReplayPawn replaces the owner on every export that carries it; Owner is only a fallback
        // and is stored once, never replacing an earlier value.
        if(inventory.ReplayPawn is {} owner) inventoryOwners[id]=owner;
        else if(!inventoryOwners.ContainsKey(id)) inventoryOwners[id]=inventory.Owner;
        return id;
    }

    /// <summary>
    /// Handles three kinds of delta: health sets, single simulated attribute values on a player
    /// state, and inventory elements keyed by element index.
    /// </summary>
    protected override void OnNetDeltaRead(uint channel,NetDeltaUpdate update)
    {
        base.OnNetDeltaRead(channel,update);
        if(update.Export is HealthSet healthDelta) RecordHealthSet(channel,healthDelta);
        // A simulated attribute carries one named value; each name fills one vital slot and leaves
        // the others null, and unknown names are ignored.
        if(update.Export is FortPlayerState attributeState && attributeState.SimulatedAttributeValue is float attributeValue)
            if(actors.TryGetValue(channel,out uint playerActor))
                switch(attributeState.SimulatedAttributeName)
                {
                    case "Health" or "CurrentHealth":RecordVitals(playerActor,attributeValue);break;
                    case "MaxHealth":RecordVitals(playerActor,maxHealth:attributeValue);break;
                    case "CurrentShield":RecordVitals(playerActor,shield:attributeValue);break;
                    case "Shield" or "MaxShield":RecordVitals(playerActor,maxShield:attributeValue);break;
                    case "CurrentOvershield":RecordVitals(playerActor,overshield:attributeValue);break;
                    case "MaxOvershield":RecordVitals(playerActor,maxOvershield:attributeValue);break;
                }
        if(CaptureDiagnostics && update.Export is FortPlayerState attributes && VitalDiagnostics.Count<500)
            VitalDiagnostics.Add($"{time:0.000}s ATTRIBUTE state={actors.GetValueOrDefault(channel)} name={attributes.SimulatedAttributeName} value={attributes.SimulatedAttributeValue} deleted={update.Deleted}");
        // An inventory export supplies the id; a deletion without one reuses the channel's earlier
        // id; any other delta leaves here.
        long id;
        if(update.Export is FortInventory inventory)id=Owner(channel,inventory);
        else if(!update.Deleted || !inventoryChannels.TryGetValue(channel,out id))return;
        if(!items.TryGetValue(id,out var current))items[id]=current=[];
        bool changed;
        // A deletion without payload removes the element; removing an absent index reports no
        // change and adds no frame.
        if(update.Deleted && update.Export is null) changed=current.Remove(update.ElementIndex);
        else
        {
            var delta=(FortInventory)update.Export!;
            // The previous element supplies any field this delta omits: a stored Potion with count
            // 3 in slot 2, plus a delta carrying only Count 2, becomes Potion with count 2 in slot
            // 2.
            current.TryGetValue(update.ElementIndex,out var previous);
            // Other replicated ItemInstance fields are legitimately absent from a
            // particular changed bunch. Never overwrite a present count with its
            // format default of zero.
            var item=new CarriedItem(
                delta.ItemDefinition?.Name??previous?.ItemId??"",
                delta.Count??previous?.Count,
                delta.LoadedAmmo??previous?.Ammo,
                delta.OrderIndex??previous?.Slot);
            // A merged count of exactly 0 removes the element; a null count keeps it.
            if(item.Count==0) changed=current.Remove(update.ElementIndex);
            else
            {
                // An identical merged item reports no change and adds no frame.
                changed=previous!=item;
                if(changed)current[update.ElementIndex]=item;
            }
        }
        // The snapshot drops items with an empty id and orders by slot, with missing slots last
        // through ushort.MaxValue.
        if(changed)frames.Add((time,id,current.Values.Where(i=>i.ItemId.Length>0).OrderBy(i=>i.Slot??ushort.MaxValue).ToList()));
    }

    /// <summary>
    /// Health sets on channels without an actor are ignored; each maximum falls back to its clamp
    /// maximum when absent.
    /// </summary>
    private void RecordHealthSet(uint channel,HealthSet h)
    {
        if(!actors.TryGetValue(channel,out uint actor))return;
        RecordVitals(actor,h.HealthCurrentValue,h.HealthMaximum??h.HealthClampMaximum,h.ShieldCurrentValue,h.ShieldMaximum??h.ShieldClampMaximum,h.OvershieldCurrentValue,h.OvershieldMaximum??h.OvershieldClampMaximum);
    }

    /// <summary>
    /// Keeps each value only when finite and within 0 to 100000: -5 and 250000 become null while
    /// 150 stays. A frame is added only if at least one value survives, and its player id stays
    /// null until Vitals resolves the actor.
    /// </summary>
    private void RecordVitals(uint actor,double?health=null,double?maxHealth=null,double?shield=null,double?maxShield=null,double?overshield=null,double?maxOvershield=null)
    {
        // Preserve absent vs present and reject only impossible values, never the
        // whole mixed health set.
        static double? Clean(double? v)=>v is >=0 and <=100000 && double.IsFinite(v.Value) ? v : null;
        health=Clean(health);maxHealth=Clean(maxHealth);shield=Clean(shield);maxShield=Clean(maxShield);overshield=Clean(overshield);maxOvershield=Clean(maxOvershield);
        if(new[]{health,maxHealth,shield,maxShield,overshield,maxOvershield}.Any(v=>v.HasValue))
            vitalFrames.Add((actor,new VitalFrame(time,null,health,maxHealth,shield,maxShield,overshield,maxOvershield,false)));
    }

    /// <summary>
    /// Resolves in two hops: first as a PlayerState key in ids, otherwise as a pawn through
    /// pawnStates to its state and then ids. A null input or any missing link gives null.
    /// </summary>
    private int? PlayerFor(uint? pawn)=>pawn is uint key
        ? ids.TryGetValue(key,out int? id)
            ? id
            : pawnStates.TryGetValue(key,out uint state) && ids.TryGetValue(state,out int? stateId)
                ? stateId
                : null
        : null;

    /// <summary>
    /// Only NPC states with a recorded player id appear.
    /// </summary>
    public IReadOnlySet<int> NpcIds=>npcStates.Where(ids.ContainsKey).Select(s=>ids[s]).Where(id=>id.HasValue).Select(id=>id!.Value).ToHashSet();

    /// <summary>
    /// Owners that do not resolve stay in the list with a null player id.
    /// </summary>
    public List<ItemTransfer>ItemTransfers=>transfers.Select(t=>new ItemTransfer(t.Time,PlayerFor(t.Owner),t.Item,t.Action,t.Count))
        .OrderBy(t=>t.Time).ToList();

    public string InventoryDiagnostics=>$"{inventoryOwners.Count} legacy inventories / {modernInventoryUpdates} modern inventory references; {pawnStates.Count} pawn links / {ids.Count} player links; {primaryAssets.Count} primary loadouts; {weaponUpdates} weapon updates / {weaponNames.Count} models; {fatalHits.Count} fatal weapon links / {equippedFrames.Count} equipped frames";

    /// <summary>
    /// Merges four sources in order, each later one overwriting the player's earlier entry:
    /// player-state loadout, cosmetic component, primary assets, then pawn asset indices into
    /// cosmetics. Within one pawn the first matching asset wins because of the break, but another
    /// pawn of the same player later in the loop replaces it.
    /// </summary>
    public IReadOnlyDictionary<int,string> Outfits
    {
        get
        {
            var outfits=new Dictionary<int,string>();
            foreach(var state in stateOutfits)
                if(ids.TryGetValue(state.Key,out int? id) && id is {} playerId)outfits[playerId]=state.Value;
            foreach(var component in componentOutfits)
                if(PlayerFor(component.Key) is {} playerId)outfits[playerId]=component.Value;
            foreach(var groupedAssets in primaryAssets)
                if(PlayerFor(groupedAssets.Key) is int playerId)
                    foreach(var asset in groupedAssets.Value.Values)
                        if(asset.PrimaryAssetName is {} primary
                            && (asset.PrimaryAssetType=="AthenaCharacter"
                                || primary.StartsWith("CID_",StringComparison.OrdinalIgnoreCase)
                                || primary.StartsWith("Character_",StringComparison.OrdinalIgnoreCase)))
                        {
                            outfits[playerId]=primary;
                            break;
                        }
            // Indices outside the cosmetics table held at read time are skipped.
            foreach(var attached in pawnAssets)
                if(PlayerFor(attached.Key) is int playerId)
                    foreach(var index in attached.Value.Where(i=>i>=0 && i<cosmetics.Length))
                        if(cosmetics[index]?.Name is {} name && (name.StartsWith("CID_",StringComparison.OrdinalIgnoreCase)||name.StartsWith("Character_",StringComparison.OrdinalIgnoreCase)))
                        {
                            outfits[playerId]=name;
                            break;
                        }
            return outfits;
        }
    }

    /// <summary>
    /// Picks the weapon for an elimination from fatal hits within one second whose shooter resolves
    /// to the killer. The victim must resolve to the victim id, or, when unresolved, the impact
    /// must lie within 200 units of the elimination position (squared distance 40000). Exactly one
    /// match is required; none or several give (null, null), as does a weapon actor missing from
    /// weapons.
    /// </summary>
    public (string? Item,string? Evidence)FatalWeapon(Elimination elimination)
    {
        if(elimination.VictimId is null)return(null,null);
        var matches=fatalHits.Where(h=>Math.Abs(h.Time-elimination.Time)<=1
            && PlayerFor(h.Shooter)==elimination.KillerId
            && (PlayerFor(h.Victim)==elimination.VictimId
                || PlayerFor(h.Victim) is null && h.Locator is {} v && elimination.Position is {} p && Math.Pow(v.X-p.X,2)+Math.Pow(v.Y-p.Y,2)+Math.Pow(v.Z-p.Z,2)<=40000)).ToList();
        if(matches.Count!=1 || !weapons.TryGetValue(matches[0].Weapon,out var weapon))return(null,null);
        // The evidence text records which of the two victim tests matched.
        return(weapon.Item,PlayerFor(matches[0].Victim)==elimination.VictimId ? "Fatal hit target and source weapon" : "Fatal hit matched by shooter, time and impact position (within 2 m)");
    }

    public string FatalDiagnostics=>string.Join("\n",fatalHits.Select(h=>
        $"fatal {h.Time:0.00}s victimActor={h.Victim} pawnState={pawnStates.GetValueOrDefault(h.Victim)} player={PlayerFor(h.Victim)} shooter={PlayerFor(h.Shooter)} weaponActor={h.Weapon} model={(weapons.TryGetValue(h.Weapon,out var w)?w.Item:"unresolved")} loc={h.Locator?.X},{h.Locator?.Y},{h.Locator?.Z}"));
    /// <summary>
    /// Builds straight routes: the end is the start moved speed times duration along the yaw, at
    /// the same height. Example: yaw 90, speed 10000 and duration 60 give a 600000-unit leg along
    /// +Y. A missing start or rotation, or a non-positive speed or duration, adds nothing; a
    /// missing start time counts as 0.
    /// </summary>
    public List<BusFlight>BusFlights
    {
        get
        {
            var flights=new List<BusFlight>();
            // Several FortAircraft actors can coexist. Use the authored flight
            // clock per exact channel rather than projecting a route over an
            // unrelated current match time.
            foreach(var bus in aircraft.Values)Add(bus.FlightStartLocation,bus.FlightStartRotation,bus.FlightSpeed,bus.TimeTillFlightEnd,bus.ReplicatedFlightTimestamp);
            // GameState values are used only when no aircraft produced a route.
            if(flights.Count==0)Add(busStart,busRotation,busSpeed,busDuration,busTime);
            void Add(FVector?start,FRotator?rotation,float?speed,float?duration,float?begin)
            {
                if(start is null || rotation is null || speed is not>0 || duration is not>0)return;
                double yaw=rotation.Yaw*Math.PI/180,dist=speed.Value*duration.Value;
                flights.Add(new(new(start.X,start.Y,start.Z),new(start.X+Math.Cos(yaw)*dist,start.Y+Math.Sin(yaw)*dist,start.Z),begin??0,(begin??0)+duration.Value));
            }
            return flights;
        }
    }
    /// <summary>
    /// Combines three kinds of evidence sorted by time: full inventory snapshots, equipped-item
    /// frames and quantity frames. Equipped frames whose player does not resolve are skipped, and a
    /// weapon with no known item name adds nothing; quantity frames keep a null player.
    /// </summary>
    public List<InventoryFrame>InventoryHistory
    {
        get
        {
            var result=frames.Select(f=>new InventoryFrame(f.Time,inventoryOwners.TryGetValue(f.Id,out uint? ownerPawn)?PlayerFor(ownerPawn):null,f.Items)).OrderBy(f=>f.Time).ToList();
            // The equipped-actor property adds what a player is holding when no
            // full inventory is available.
            foreach(var equippedFrame in equippedFrames)
            {
                int? player=PlayerFor(equippedFrame.Pawn);
                if(player is null)continue;
                // Weapon 0 means nothing in hand and yields an empty item list.
                if(equippedFrame.Weapon==0)
                    result.Add(new(equippedFrame.Time,player,[])
                        {Evidence="Equipped item only · full inventory unavailable"});
                else if(weapons.TryGetValue(equippedFrame.Weapon,out var identity) && identity.Item is {} itemName)
                    result.Add(new(equippedFrame.Time,player,[
                        new CarriedItem(itemName,equippedFrame.Count,equippedFrame.Loaded,null)
                            {InstanceId=equippedFrame.Weapon.ToString()}
                    ]){Evidence="Equipped item only · full inventory unavailable"});
            }
            // Recorded remaining counts are added as quantity-only item evidence.
            result.AddRange(quantityFrames.Select(f=>new InventoryFrame(
                f.Time,
                PlayerFor(f.Owner),
                [new(f.Item,f.Count,null,null){InstanceId=f.Weapon.ToString()}])
            {
                QuantityOnly=true,
                Evidence="Recorded remaining item count"
            }));
            return result.OrderBy(f=>f.Time).ToList();
        }
    }
    /// <summary>Portable extractors emit deposits and loss-making destroy cues together.
    /// Prefer explicit Sprite evidence, but never answer holder/equipment questions when
    /// the modified stream left Sprite's generic destroy cue and no item deposit.</summary>
    public List<ExtractedSprite>? ExtractedSprites(int? playerId)
    {
        // The win time only applies to a first-place Season-43 Battle Royale match.
        double? wonAt=Replay.TeamStats?.Position==1&&ChestTracking.Season(Replay.Header.Branch??"")=="43"
            &&ChestTracking.IsBattleRoyale(Replay.GameData.CurrentPlaylist??"")?matchWonTime:null;
        // Null when no player is asked for; the final check also returns null instead of an empty
        // list when neither extraction telemetry nor a win time was seen, so callers can tell
        // unobservable from zero.
        if(playerId is not int requested)return null;
        // The callbacks resolve a pawn to a player, count matching Sprite items in the pawn's last
        // Sprite snapshot at or before a time (0 when there is none), read the equipped item, test
        // for a portable extractor, and judge a completed portable use.
        var result=spriteExtractions.ForPlayer(requested,
            pawn=>PlayerFor(pawn),
            (pawn,item,at)=>spriteFrames.LastOrDefault(f=>f.Pawn==pawn && f.Time<=at).Items?.Count(s=>s.ItemId.Equals(item,StringComparison.OrdinalIgnoreCase))??0,
            (pawn,at)=>EquippedItem(pawn,at),
            (pawn,at)=>{string? item=EquippedItem(pawn,at);return item=="WID_RelicExtractor"||item=="WID_RelicExtractor_Consumable";},
            (pawn,destroyedAt)=>CompletedPortableExtraction(pawn,destroyedAt),
            wonAt);
        return !observedExtractionTelemetry && !wonAt.HasValue && result.Count<=0 ? null : result;
    }
    /// <summary>
    /// Uses the last equipped frame at or before the time; with none, the default frame has weapon
    /// 0 and the lookup returns whatever weapons holds for 0, or null.
    /// </summary>
    private string? EquippedItem(uint pawn,double at)=>weapons.GetValueOrDefault(equippedFrames.LastOrDefault(f=>f.Pawn==pawn && f.Time<=at).Weapon).Item;

    /// <summary>A deposit consumes exactly one portable item. Extraction cues for the
    /// loss category remain loss evidence; one item equipped at the same instant is
    /// the deposit's trigger, while a later persistent switch is unrelated loss.</summary>
    private bool CompletedPortableExtraction(uint pawn,double destroyedAt)
    {
        // Frames before the destroy time, newest first; the query runs again at each use below.
        // With no frames, before is the default frame and the item check returns false.
        var earlier=equippedFrames.Where(f=>f.Pawn==pawn && f.Time<destroyedAt).Reverse();
        var before=earlier.FirstOrDefault();
        string original=weapons.GetValueOrDefault(before.Weapon).Item??"";
        if(original!="WID_RelicExtractor" && original!="WID_RelicExtractor_Consumable")return false;
        // Example: an extractor equipped at 100.0 and re-emitted at 105.0 by an ammo update,
        // destroyed at 105.1: before is 105.0, within 0.25 s; the run of that weapon back to 100.0
        // gives a hold of 5.1 s, inside 4.75 to 5.25, so the use counts as complete.
        if(equippedFrames.Any(f=>f.Pawn==pawn && f.Weapon==before.Weapon && f.Time==destroyedAt)
            || destroyedAt-before.Time<=.25)
        {
            // A channel/UI cue and its item deposit can arrive a little apart. The
            // active timer equals one portable use, so it also identifies that cue.
            if(earlier.TakeWhile(f=>f.Weapon==before.Weapon && destroyedAt-f.Time<=5.35).Any(f=>{double held=destroyedAt-f.Time;return held>=4.75 && held<=5.25;}))
                return true;
        }
        // Fallback for the consumable only: the latest frame must be 4.75 to 5.25 s old, and the
        // pawn must switch to a different non-zero weapon within 0.12 s at or after the destroy
        // time.
        if(original!="WID_RelicExtractor_Consumable")return false;
        double age=destroyedAt-before.Time;
        if(age is<4.75 or>5.25)return false;
        var after=equippedFrames.FirstOrDefault(f=>f.Pawn==pawn && f.Time>=destroyedAt);
        return after.Weapon!=0 && after.Weapon!=before.Weapon && after.Time-destroyedAt<=.12;
    }

    /// <summary>Record the owned Sprites of each affected pawn whenever an actor's
    /// Sprite ownership changes.</summary>
    private void SpriteChanged(uint actor,uint? owner,string? name)
    {
        // The new pair is (owner, item) only for a positive owner and an ESD_ item in any case;
        // otherwise it is (0, null), which removes the entry.
        ownedSprites.TryGetValue(actor,out var old);
        (uint Pawn,string Item) next=(owner is > 0 && name?.StartsWith("ESD_",StringComparison.OrdinalIgnoreCase)==true)
            ? (owner.Value,name)
            : default;
        // Unreal may replay the same assignment in several packets; keep the
        // observed timeline transition-only.
        if(old.Pawn==next.Pawn && old.Item==next.Item)return;
        if(next.Pawn>0)ownedSprites[actor]=next;
        else ownedSprites.Remove(actor);
        // Snapshots each distinct non-zero pawn involved. Example: actor 7 moving from pawn 3 to
        // pawn 4 adds one frame for pawn 3 without actor 7 and one for pawn 4 with it, items
        // ordered by actor id.
        foreach(var pawn in new[]{old.Pawn,next.Pawn}.Where(p=>p!=0).Distinct())
            spriteFrames.Add((time,pawn,ownedSprites.Where(p=>p.Value.Pawn==pawn)
                .OrderBy(p=>p.Key).Select(p=>new OwnedSprite(p.Key.ToString(),p.Value.Item)).ToList()));
    }
    /// <summary>
    /// Frames whose pawn does not resolve to a player are dropped.
    /// </summary>
    public List<SpriteFrame>SpriteInventory=>spriteFrames.Select(f=>new SpriteFrame(f.Time,PlayerFor(f.Pawn),f.Items))
        .Where(f=>f.PlayerId is not null).OrderBy(f=>f.Time).ToList();
    public IEnumerable<string>SpriteWeaponDiagnostics=>spriteWeapons.Select(s=>$"{s.Time:0.000}s actor={s.Actor} owner={s.Pawn} player={PlayerFor(s.Pawn)} item={s.Item}");
    /// <summary>
    /// Each frame's pawn is resolved and compared with the recorder's player id.
    /// </summary>
    public IEnumerable<string>RecorderEquipmentDiagnostics=>equippedFrames.Where(f=>PlayerFor(f.Pawn)==RecorderPlayerId)
        .Select(f=>$"{f.Time:0.000}s EQUIPPED pawn={f.Pawn} weapon={f.Weapon} item={weapons.GetValueOrDefault(f.Weapon).Item} count={f.Count} ammo={f.Loaded}");
    public List<ItemRemoval>ItemRemovals=>removals.Select(r=>new ItemRemoval(r.Time,PlayerFor(r.Owner),r.Item,r.Weapon.ToString(),r.Reason))
        .Where(r=>r.PlayerId is not null).OrderBy(r=>r.Time).ToList();
    /// <summary>
    /// State of one treasure container: opener pawn, first success time and prize id.
    /// </summary>
    private sealed class TreasurePrizeState{public uint? Pawn;public double? SuccessTime;public string? Id;}
    /// <summary>
    /// Merged pickup fields plus once-only flags for each transfer kind and for container loot.
    /// </summary>
    private sealed class PickupState
    {
        public string? Item;
        public int? Count;
        public uint? Target;
        public uint? DroppedBy;
        public bool Picked;
        public bool PickupEmitted;
        public bool DropEmitted;
        public bool ContainerLootObserved;
    }
    /// <summary>Prize ids granted to a player by completed treasure chests. Gizmo
    /// rewards are listed for every grant, other rewards once.</summary>
    public List<string>TreasurePrizes(int? playerId)
    {
        if(playerId is not int requested)return [];
        var unique=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Example: completed ids A, A, G, G, with G a Gizmo, give A, G, G; because ||
        // short-circuits, the case-insensitive set only sees non-Gizmo ids. Order follows the
        // dictionary's enumeration.
        return treasurePrizes.Values.Where(p=>p.SuccessTime is not null && p.Id is not null && PlayerFor(p.Pawn)==requested)
            .Select(p=>p.Id!).Where(id=>TreasureRewards.Find(id).Kind=="Gizmo" || unique.Add(id)).ToList();
    }

    // A named event is the primary mapping. A handler export counts as an
    // unidentified reward only when no named grant explains it.
    public List<double>UnidentifiedTier3Rewards(int? playerId)
    {
        if(playerId is null || tier3HandlerExports.Count==0)return[];
        var namedGrants=treasurePrizes.Values.Where(p=>p.SuccessTime is not null && p.Id is not null && PlayerFor(p.Pawn)==playerId)
            .Select(p=>(Time:p.SuccessTime!.Value,IsGizmo:TreasureRewards.Find(p.Id).Kind=="Gizmo")).ToArray();
        // A handler time is dropped when a named grant of this player lies at most 2 s before it,
        // or, for Gizmo grants, up to 2 s after it. Example: a grant at 50 drops signals from 50
        // to 52, a Gizmo grant at 50 also drops 48.5, and a signal at 53 is kept. Distinct removes
        // repeated times.
        return tier3HandlerExports.Values.Distinct()
            .Where(signal=>!namedGrants.Any(grant=>
            {double delta=signal-grant.Time;
                return delta>=0 && delta<=NamedRewardFollowUpSeconds
                    || grant.IsGizmo && (delta=grant.Time-signal)>0 && delta<=NamedRewardFollowUpSeconds;}))
            .OrderBy(v=>v).ToList();
    }
    /// <summary>Every observed search-chest event with its searching player resolved.</summary>
    public List<ChestEvent>ChestHistory=>chestLedger.Events(p=>PlayerFor(p));
    /// <summary>
    /// Null means not observable, either no player or no chest group with both search fields; 0
    /// means observed with none opened.
    /// </summary>
    public int? ChestsOpened(int? playerId)=>playerId is not int requested || !chestSearchSupported ? null : ChestHistory.Count(c=>c.PlayerId==requested && c.Action=="Opened");
    public List<ChestCount>? ChestCounts(int? playerId)=>playerId is not int requested || !chestSearchSupported ? null : ChestTracking.Counts(ChestHistory.Where(c=>c.PlayerId==requested));
    public IEnumerable<string>ChestDiagnostics=>ChestHistory.Select(e=>$"{e.Time:0.000}s player={e.PlayerId} {e.Action} {e.Type} {e.InstanceId}");
    /// <summary>
    /// Null until a GameState named the recorder and its state resolves to a player.
    /// </summary>
    public int? RecorderPlayerId=>PlayerFor(recorderState);
    /// <summary>
    /// False when no recorder state is known or it never reported a crowned win.
    /// </summary>
    public bool RecorderWonWithCrown=>recorderState is uint state && crownedWinners.Contains(state);
    /// <summary>
    /// Replay time of the bunch being processed; every recorded event is stamped with it.
    /// </summary>
    private double time=>CurrentReplayTimeSeconds;
    /// <summary>
    /// Copies each frame with the resolved player id and drops actors that do not resolve.
    /// </summary>
    public List<VitalFrame>Vitals=>vitalFrames.Select(f=>f.Frame with{PlayerId=PlayerFor(f.Actor)})
        .Where(f=>f.PlayerId is not null).OrderBy(f=>f.Time).ToList();
    /// <summary>
    /// Resolves chest destructions first, builds the export dump only with diagnostics on, then
    /// runs the base cleanup.
    /// </summary>
    protected override void Cleanup()
    {
        // Do not infer destruction at the last bunch: a door can still be
        // present while received-channel forgetting has evicted it.
        chestLedger.ResolveDestructions();
        if(CaptureDiagnostics)ExportDiagnostics=
            "ALL GROUPS\n"+string.Join("\n",_netGuidCache.NetFieldExportGroupMap.Values.Where(g=>g.PathName.StartsWith("/Script/")).Select(g=>g.PathName+": "+string.Join(",",g.NetFieldExports.Where(f=>f is not null).Select(f=>f.Name))))
            +"\nDETAILS\n";
        // Lists each field with its position in NetFieldExports, skipping null slots.
        if(CaptureDiagnostics)ExportDiagnostics+="\nVITAL FIELD HANDLES\n"+string.Join("\n",_netGuidCache.NetFieldExportGroupMap.Values.Where(g=>g.PathName.Contains("HealthSet")||g.PathName.Contains("FortPlayerStateAthena")).Select(g=>g.PathName+": "+string.Join(", ",g.NetFieldExports.Select((f,i)=>f is null?null:$"{i}={f.Name}").Where(s=>s is not null))))+"\n";
        // Groups whose path mentions item, inventory or weapon, or that have cosmetic or mapping
        // fields, excluding gameplay-tag groups.
        if(CaptureDiagnostics)ExportDiagnostics+=string.Join("\n",_netGuidCache.NetFieldExportGroupMap.Values.Where(g=>!g.PathName.Contains("GameplayTag")&&(g.PathName.Contains("Item",StringComparison.OrdinalIgnoreCase)||g.PathName.Contains("Invent",StringComparison.OrdinalIgnoreCase)||g.PathName.Contains("Weapon",StringComparison.OrdinalIgnoreCase)||g.NetFieldExports.Any(f=>f is not null && (f.Name.Contains("Cosmetic",StringComparison.OrdinalIgnoreCase)||f.Name.Contains("Mapping",StringComparison.OrdinalIgnoreCase))))).Select(g=>g.PathName+": "+string.Join(",",g.NetFieldExports.Where(f=>f is not null).Select(f=>f.Name))));
        base.Cleanup();
    }
}
