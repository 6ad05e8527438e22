/*
 * Removes files left by an older installation in a different directory once the app runs from a
 * new bundle directory. It proceeds only when that directory holds an FNReplayStats.dll that is
 * not a reparse point and has that assembly name. It then deletes each file the bundle contains, a
 * fixed list of retired files and generated crash DLLs, skips the entry points, removes emptied
 * subdirectories deepest first and deletes the old dll last. Files that cannot be deleted are
 * handed to a PowerShell helper with this process's id, and filesystem, image-format and
 * process-start errors are traced and swallowed.
 */
using System.Diagnostics;
using System.IO;

namespace FNReplayStats;

internal static class LegacyInstallCleanup
{
    /// <summary>
    /// These names are no longer in the bundle, so enumerating the bundle would not find them;
    /// paths are relative to the install directory.
    /// </summary>
    private static readonly string[] RetiredFiles =
    [
        "FNReplayStats.pdb", "FortniteReplayReader.pdb", "OozSharp.pdb", "Unreal.Core.pdb", "Unreal.Encryption.pdb",
        "Assets/Maps/current-island.png", "Data/archive-manifest.json", "Themes/README.md", "Themes/treasure-hunters-keyart.jpg",
        "clretwrc.dll", "clrgc.dll", "clrgcexp.dll", "clrjit.dll", "coreclr.dll", "createdump.exe",
        "hostfxr.dll", "hostpolicy.dll", "Microsoft.DiaSymReader.Native.amd64.dll", "mscordaccore.dll", "mscordbi.dll",
        "mscorrc.dll", "msquic.dll", "System.IO.Compression.Native.dll"
    ];

    public static void Run(string installDirectory, string bundleDirectory)
    {
        // Normalising makes relative and trailing-separator forms compare equal; when both
        // directories match, everything present belongs to the running bundle and nothing is
        // removed.
        installDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDirectory));
        bundleDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(bundleDirectory));
        if (installDirectory.Equals(bundleDirectory, StringComparison.OrdinalIgnoreCase))
            return;

        var legacyEntry = Path.Combine(installDirectory, "FNReplayStats.dll");
        if (!File.Exists(legacyEntry))
            return;
        try
        {
            // GetAssemblyName throws BadImageFormatException for a file that is not an assembly,
            // which ends the cleanup through the outer catch.
            if ((File.GetAttributes(legacyEntry) & FileAttributes.ReparsePoint) != 0 ||
                System.Reflection.AssemblyName.GetAssemblyName(legacyEntry).Name != "FNReplayStats")
                return;

            // Bundle files become relative paths, so the same names are looked up under the
            // install directory; reparse points are skipped rather than followed.
            var owned = Directory.EnumerateFiles(bundleDirectory, "*", new EnumerationOptions
            {
                RecurseSubdirectories = true,
                AttributesToSkip = FileAttributes.ReparsePoint
            }).Select(path => Path.GetRelativePath(bundleDirectory, path));
            // OfType drops any null file names.
            var generatedCrash = Directory.EnumerateFiles(installDirectory, "mscordaccore_amd64_amd64_*.dll").Select(Path.GetFileName).OfType<string>();
            var candidates = owned.Concat(RetiredFiles).Concat(generatedCrash).Distinct(StringComparer.OrdinalIgnoreCase);
            var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var locked = new List<string>();
            foreach (var relative in candidates)
            {
                // Keep the old entry point loadable so running instances retain normal failure
                // reporting; pending deletion alone cannot remove immutable image-load locks.
                if (relative.Equals("FNReplayStats.dll", StringComparison.OrdinalIgnoreCase) ||
                    relative.Equals("FNReplayStats.exe", StringComparison.OrdinalIgnoreCase))
                    continue;
                var path = Path.GetFullPath(Path.Combine(installDirectory, relative));
                if (!File.Exists(path) || !CanRemove(path, installDirectory))
                    continue;
                try { File.Delete(path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    locked.Add(relative);
                    continue;
                }
                // Each ancestor below the install directory is recorded so it can be removed later
                // if it ends up empty.
                for (var parent = Path.GetDirectoryName(path); parent is not null && !parent.Equals(installDirectory, StringComparison.OrdinalIgnoreCase); parent = Path.GetDirectoryName(parent))
                    directories.Add(parent);
            }
            // Longest paths first puts children before their parents, so a parent emptied by a
            // child's removal is removed too.
            foreach (var parent in directories.OrderByDescending(path => path.Length))
                if (Directory.Exists(parent) && CanRemove(parent, installDirectory) && !Directory.EnumerateFileSystemEntries(parent).Any())
                    Directory.Delete(parent);
            // The old dll is tried only when nothing else was locked; otherwise it is queued with
            // the rest.
            if (locked.Count == 0)
            {
                try { File.Delete(legacyEntry); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The running host still maps its startup image. Retry removal only after
                    // the original startup process has gone.
                    locked.Add("FNReplayStats.dll");
                }
            }
            else locked.Add("FNReplayStats.dll");
            if (locked.Count > 0) RetryAfterExit(installDirectory, bundleDirectory, locked);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or BadImageFormatException or System.ComponentModel.Win32Exception)
        {
            Trace.WriteLine($"Legacy installation cleanup: {ex.Message}");
        }
    }

    private static void RetryAfterExit(string installDirectory, string bundleDirectory, List<string> files)
    {
        var helper = Path.Combine(bundleDirectory, "CleanupLegacyInstall.ps1");
        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false, CreateNoWindow = true
        };
        // The list is JSON-serialised and base64-encoded into one argument so paths with spaces or
        // quotes survive the command line.
        var encoded = Convert.ToBase64String(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(files));
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", helper,
                     "-AppPid", Environment.ProcessId.ToString(), "-InstallDir", installDirectory, "-Work", encoded })
            startInfo.ArgumentList.Add(argument);
        // The handle is disposed at once; this process does not wait for the helper, and a missing
        // powershell.exe raises Win32Exception, which Run catches.
        using var _ = Process.Start(startInfo);
    }

    private static bool CanRemove(string path, string root)
    {
        // Appending a separator stops a root such as C:\App from matching C:\AppData\x.
        if (!path.StartsWith(Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return false;
        // Every level from the path up to the root is checked, so a file below a linked directory
        // is refused as well.
        for (var current = path; current is not null && !current.Equals(root, StringComparison.OrdinalIgnoreCase); current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                return false;
        return true;
    }
}
