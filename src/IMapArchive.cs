namespace FNReplayStats;
public interface IMapArchive
{
    /// <summary>
    /// Both calls take the online flag and accept a cancellation token.
    /// </summary>
    Task<IReadOnlyList<ArchiveChoice>> ListAsync(bool online, CancellationToken cancellation = default);
    Task<ArchiveArtwork> GetAsync(string version, string mode, bool online, CancellationToken cancellation = default);
}
