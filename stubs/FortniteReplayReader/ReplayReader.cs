// Stand-in for the replay library's reader: it reads a replay written in the stand-in JSON format
// (see ../../README.md) and drives the same virtual hooks, in the same order, as a real decode.
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using FortniteReplayReader.Models;
using Unreal.Core;
using Unreal.Core.Contracts;
using Unreal.Core.Models;
using Unreal.Core.Models.Enums;

namespace FortniteReplayReader;

public class ReplayReader
{
    protected readonly NetGuidCache _netGuidCache = new();
    protected readonly NetFieldParser _netFieldParser = new();
    public FortniteReplay Replay { get; private set; } = new();
    public UChannel?[] Channels { get; } = new UChannel?[8192];
    public double CurrentReplayTimeSeconds { get; private set; }

    /// <summary>
    /// The logger and parse mode are ignored in this stub, whereas the library's reader logs
    /// through the logger and uses the parse mode to decide how much of the replay it decodes.
    /// </summary>
    public ReplayReader(object? logger, ParseMode parseMode) { }

    public FortniteReplay ReadReplay(string path)
    {
        JsonElement records;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            Replay = document.RootElement.Deserialize<FortniteReplay>() ?? throw new InvalidDataException("The replay is empty.");
            records = document.RootElement.TryGetProperty("Records", out var list) ? list.Clone() : default;
        }
        catch (JsonException exception) { throw new InvalidDataException("Not a readable replay file.", exception); }
        if (records.ValueKind == JsonValueKind.Array)
            foreach (var record in records.EnumerateArray())
            {
                CurrentReplayTimeSeconds = record.GetProperty("Time").GetDouble();
                var archive = new FBitArchive { Record = record };
                if (record.TryGetProperty("Guid", out _)) InternalLoadObject(archive, isExportingNetGUIDBunch: true);
                else if (record.TryGetProperty("Open", out var open)) Open(open.GetUInt32(), record);
                else if (record.TryGetProperty("Close", out var close))
                    ReceivedSequencedBunch(new DataBunch { bClose = true, ChIndex = close.GetUInt32(), CloseReason = Enum.Parse<ChannelCloseReason>(record.GetProperty("Reason").GetString()!), Archive = archive });
                else ReceivedSequencedBunch(new DataBunch { ChIndex = record.GetProperty("Channel").GetUInt32(), Archive = archive });
            }
        Cleanup();
        return Replay;
    }

    void Open(uint channel, JsonElement record)
    {
        var actor = new NetworkGUID { Value = record.GetProperty("Actor").GetUInt32() };
        Channels[channel] = new UChannel { Actor = new ChannelActor { ActorNetGUID = actor, Location = record.TryGetProperty("Location", out var location) ? location.Deserialize<FVector>() : null } };
        if (record.TryGetProperty("Path", out var path)) _netGuidCache.AddPath(actor.Value, path.GetString()!);
        OnChannelOpened(channel, actor);
    }

    /// <summary>Resolves the record's GUID, and records its path when it is exported.</summary>
    public virtual NetworkGUID InternalLoadObject(FArchive archive, bool isExportingNetGUIDBunch, int internalLoadObjectRecursionCount = 0)
    {
        var guid = new NetworkGUID { Value = archive.Record.GetProperty("Guid").GetUInt32() };
        if (isExportingNetGUIDBunch && archive.Record.TryGetProperty("Path", out var path)) _netGuidCache.AddPath(guid.Value, path.GetString()!);
        return guid;
    }

    public virtual bool ReceivedSequencedBunch(DataBunch bunch)
    {
        if (bunch.bClose)
        {
            var actor = Channels[bunch.ChIndex]?.Actor?.ActorNetGUID;
            OnChannelClosed(bunch.ChIndex, actor!);
            Channels[bunch.ChIndex] = null;
            return true;
        }
        var record = bunch.Archive!.Record;
        return ReceivedReplicatorBunch(bunch, bunch.Archive, record.TryGetProperty("Object", out var repObject) ? repObject.GetUInt32() : null, hasLayout: true);
    }

    public virtual bool ReceivedReplicatorBunch(DataBunch bunch, FBitArchive archive, uint? repObject, bool hasLayout)
    {
        var record = archive.Record;
        var group = _netGuidCache.GetNetFieldExportGroup(repObject) ?? _netGuidCache.Group(record.GetProperty("Group").GetString()!);
        NetGuidCache.AddFields(group, record.GetProperty("Fields").EnumerateObject().Select(f => f.Name));
        if (record.TryGetProperty("Delta", out var delta))
        {
            int index = delta.GetProperty("Index").GetInt32();
            if (delta.TryGetProperty("Deleted", out var deleted) && deleted.GetBoolean())
                OnNetDeltaRead(bunch.ChIndex, new NetDeltaUpdate { Deleted = true, ElementIndex = index });
            else if (ReceiveProperties(archive, group, bunch.ChIndex, out var element, netDeltaUpdate: true))
                OnNetDeltaRead(bunch.ChIndex, new NetDeltaUpdate { Export = element, ElementIndex = index });
        }
        else if (ReceiveProperties(archive, group, bunch.ChIndex, out var export))
            OnExportRead(bunch.ChIndex, export);
        return true;
    }

    /// <summary>Reads the record's fields into the group's export class; a group with no class stays unread.</summary>
    public virtual bool ReceiveProperties(FBitArchive archive, NetFieldExportGroup group, uint channel, [NotNullWhen(true)] out INetFieldExportGroup? export, bool enablePropertyChecksum = true, bool netDeltaUpdate = false)
    {
        var type = _netFieldParser.ExportType(group.PathName);
        export = type is null ? null : NetFieldParser.Read(type, archive.Record.GetProperty("Fields"));
        return export is not null;
    }

    protected virtual void OnChannelOpened(uint channel, NetworkGUID actor) { }
    protected virtual void OnChannelClosed(uint channel, NetworkGUID actor) { }
    protected virtual void OnExportRead(uint channel, INetFieldExportGroup export) { }
    protected virtual void OnNetDeltaRead(uint channel, NetDeltaUpdate update) { }
    protected virtual void Cleanup() { }
}
