using System.Text.RegularExpressions;
namespace FNReplayStats;
public interface IMapArchive
{
    /// <summary>
    /// Both calls take the online flag and accept a cancellation token.
    /// </summary>
    Task<IReadOnlyList<ArchiveChoice>> ListAsync(bool online, CancellationToken cancellation = default);
    Task<ArchiveArtwork> GetAsync(string version, string mode, bool online, CancellationToken cancellation = default);
}

/// <summary>
/// Orthographic frame of a map image: Width and Height in world units around the centre, turned by
/// Rotation degrees. Fitted marks a frame fitted to the samples rather than calibrated.
/// </summary>
public record MapFrame(double Width, double Height, double CenterX, double CenterY, double Rotation, bool Fitted)
{
    /// <summary>Image coordinates from 0 to 1; a zero-sized frame gives non-finite values.</summary>
    public (double X, double Y) Project(Position position)
    {
        double angle = Rotation * Math.PI / 180, dx = position.X - CenterX, dy = position.Y - CenterY;
        return (0.5 + (dx * Math.Cos(angle) + dy * Math.Sin(angle)) / Width,
                0.5 + (dy * Math.Cos(angle) - dx * Math.Sin(angle)) / Height);
    }
}

public record ArchiveArtwork(string Version, string Mode, string ImagePath, MapFrame? Frame, string Source);
public static class ReplayVersion
{
    /// <summary>
    /// The version needs a two-digit minor followed by a non-digit or the end. Leading zeros are
    /// dropped from the major: "release-07.40" gives "7.40".
    /// </summary>
    public static string? Parse(string value)=>Regex.Match(value,@"(?:release[-_]|^)(\d{1,3})[._](\d{2})(?:\D|$)",RegexOptions.IgnoreCase) is{Success:true} match
        ?$"{int.Parse(match.Groups[1].Value)}.{match.Groups[2].Value}":null;
}
public record ArchiveChoice(string Version,string Path,string? MapFile,string? MapMetaFile,Dictionary<string,string>? MapFiles,int Chapter=0,int Season=0)
{
    public string Name=>Version;
    /// <summary>
    /// A non-empty MapFiles takes precedence. Otherwise a lone MapFile is exposed as mode "br",
    /// matching ImageFor.
    /// </summary>
    public IReadOnlyList<string> Modes=>MapFiles?.Count>0?MapFiles.Keys.ToList():MapFile is null?new List<string>():new List<string>{"br"};
    public string? ImageFor(string mode)=>MapFiles?.Count>0
        ?MapFiles.TryGetValue(mode,out var archive)?archive:null
        :mode=="br"?MapFile:null;
}
