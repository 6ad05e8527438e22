/*
 * Holds an update's version together with a directory path.
 */
using System.IO;
namespace FNReplayStats;

public sealed record PreparedUpdate(Version Version, string Directory);
