// Stand-in for the Unreal.Core part of the replay library: the core types the project names, and
// the GUID cache and field parser that the stand-in reader drives. See ../../README.md.
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Text.Json;
using Unreal.Core.Attributes;
using Unreal.Core.Contracts;
using Unreal.Core.Models;

namespace Unreal.Core.Models
{
    public sealed class FVector { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } }
    public sealed class FRotator { public float Yaw { get; set; } }
    public sealed class NetworkGUID { public uint Value { get; set; } }
    public sealed class ItemDefinition { public string? Name { get; set; } }

    public sealed class DataBunch
    {
        public bool bClose { get; set; }
        public uint ChIndex { get; set; }
        public Enums.ChannelCloseReason CloseReason { get; set; }
        /// <summary>The stand-in record this bunch carries.</summary>
        internal FBitArchive? Archive { get; init; }
    }

    public sealed class NetFieldExport { public string Name { get; init; } = ""; }

    public sealed class NetFieldExportGroup
    {
        public string PathName { get; init; } = "";
        public NetFieldExport?[] NetFieldExports { get; internal set; } = [];
    }

    public sealed class NetDeltaUpdate
    {
        public INetFieldExportGroup? Export { get; init; }
        public bool Deleted { get; init; }
        public int ElementIndex { get; init; }
    }

    public sealed class UChannel { public ChannelActor? Actor { get; init; } }
    public sealed class ChannelActor { public NetworkGUID? ActorNetGUID { get; init; } public FVector? Location { get; init; } }
}

namespace Unreal.Core.Models.Enums
{
    public enum ParseMode { Full }
    public enum ChannelCloseReason { Destroyed, Relevancy }
}

namespace Unreal.Core.Contracts
{
    public interface INetFieldExportGroup { }
    /// <summary>A stand-in archive: one record of the stand-in replay format.</summary>
    public abstract class FArchive { internal JsonElement Record { get; init; } }
    public sealed class FBitArchive : FArchive { }
}

namespace Unreal.Core.Attributes
{
    /// <summary>The group path a library export class is read for.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetFieldExportGroupAttribute(string path) : Attribute { public string Path { get; } = path; }
    /// <summary>The wire name of a replicated field.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class NetFieldExportAttribute(string name) : Attribute { public string Name { get; } = name; }
}

namespace Unreal.Core
{
    public sealed class NetGuidCache
    {
        readonly Dictionary<uint, string> paths = [];
        readonly Dictionary<uint, string> boundGroups = [];
        public Dictionary<string, NetFieldExportGroup> NetFieldExportGroupMap { get; } = [];

        internal void AddPath(uint netGuid, string path) => paths[netGuid] = path;
        public bool TryGetPathName(uint netGuid, [NotNullWhen(true)] out string? path) => paths.TryGetValue(netGuid, out path);
        public void BindNetFieldExportGroup(uint netGuid, string groupPath) => boundGroups[netGuid] = groupPath;
        public NetFieldExportGroup? GetNetFieldExportGroup(uint? netGuid) =>
            netGuid is uint guid && boundGroups.TryGetValue(guid, out var path) ? Group(path) : null;

        /// <summary>The group for a path, created on first sight.</summary>
        internal NetFieldExportGroup Group(string path) =>
            NetFieldExportGroupMap.TryGetValue(path, out var group) ? group : NetFieldExportGroupMap[path] = new() { PathName = path };

        /// <summary>Adds the field names the group has not exported yet.</summary>
        internal static void AddFields(NetFieldExportGroup group, IEnumerable<string> names) =>
            group.NetFieldExports = [.. group.NetFieldExports, .. names.Where(n => !group.NetFieldExports.Any(f => f?.Name == n)).Select(n => new NetFieldExport { Name = n })];
    }

    public sealed class NetFieldParser
    {
        readonly Dictionary<string, string> aliases = [];
        readonly Dictionary<string, Type> libraryClasses = typeof(NetFieldParser).Assembly.GetTypes()
            .Where(t => t.GetCustomAttribute<NetFieldExportGroupAttribute>() is not null)
            .ToDictionary(t => t.GetCustomAttribute<NetFieldExportGroupAttribute>()!.Path);

        public void AliasGroup(string groupPath, string aliasTarget) => aliases[groupPath] = aliasTarget;

        /// <summary>
        /// The export class of a group: through its alias, then by path among the library classes,
        /// then by full name among the loaded project classes.
        /// </summary>
        internal Type? ExportType(string groupPath)
        {
            var path = aliases.GetValueOrDefault(groupPath, groupPath);
            return libraryClasses.GetValueOrDefault(path) ?? AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(path)).FirstOrDefault(t => t is not null && typeof(INetFieldExportGroup).IsAssignableFrom(t));
        }

        /// <summary>Fills a new export from the record's fields, matched by wire name.</summary>
        internal static INetFieldExportGroup Read(Type type, JsonElement fields)
        {
            var export = (INetFieldExportGroup)Activator.CreateInstance(type)!;
            foreach (var field in fields.EnumerateObject())
            {
                var property = type.GetProperties().FirstOrDefault(p => (p.GetCustomAttribute<NetFieldExportAttribute>()?.Name ?? p.Name) == field.Name);
                property?.SetValue(export, field.Value.Deserialize(property.PropertyType));
            }
            return export;
        }
    }
}
