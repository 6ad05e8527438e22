/*
 * Checks a remote version file, downloads and verifies a newer application package, and hands it
 * to a PowerShell script to install. CheckAndPrepare reads the announced version through
 * ReadBounded and ParseVersion and compares it with InstalledVersion. If it is newer, it streams
 * the ZIP into a fresh folder, unpacks it with ExtractValidated and checks the unpacked files
 * against that version. LaunchInstaller then starts the script with this process ID and the
 * install, source and data folders, and returns without waiting.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace FNReplayStats;

public sealed class DesktopUpdater
{
    public static readonly Uri VersionUrl = new("https://updates.example/downloads/desktop/currentVersion.txt");
    public static readonly Uri PackageUrl = new("https://updates.example/downloads/desktop/win-x64.zip");
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode instead of being
    /// fetched from elsewhere.
    /// </summary>
    private static readonly HttpClient Shared = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(10) };
    private readonly HttpClient client;

    public DesktopUpdater(HttpClient? http = null) => client = http ?? Shared;
    public static Version InstalledVersion => Normalize(typeof(DesktopUpdater).Assembly.GetName().Version!);
    internal static bool SingleFileRelease => AppContext.TryGetSwitch("FNReplayStats.SingleFileRelease", out var v) && v;
    internal static string InstallDirectory => SingleFileRelease ? Path.GetDirectoryName(Environment.ProcessPath!)! : AppContext.BaseDirectory;

    static Version Normalize(Version v) => new(v.Major, Math.Max(0, v.Minor), Math.Max(0, v.Build), Math.Max(0, v.Revision));
    public static Version ParseVersion(string text)
    {
        text = text.Trim().TrimStart('\uFEFF');
        if (!Regex.IsMatch(text, @"^\d+(?:\.\d+){0,3}$"))
            throw new InvalidDataException("The update server returned an invalid version number.");
        if (!text.Contains('.')) text += ".0";
        if (!Version.TryParse(text, out var parsed))
            throw new InvalidDataException("The update version is out of range.");
        return Normalize(parsed);
    }

    public async Task<PreparedUpdate?> CheckAndPrepare(string dataFolder, Action<string> status, CancellationToken cancellation)
    {
        status("Checking for desktop updates…");
        using var request = new HttpRequestMessage(HttpMethod.Get, VersionUrl);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        var available = ParseVersion(Encoding.UTF8.GetString(await ReadBounded(response, 1024, cancellation)));
        if (available <= InstalledVersion) { status($"Desktop v{InstalledVersion.ToString(3)} is up to date"); return null; }

        status($"Downloading desktop v{available.ToString(3)}…");
        // The GUID suffix gives each attempt its own folder, so a retry of the same version never
        // reuses earlier partial files.
        var root = Path.Combine(dataFolder, "Updates", $"{available}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(root); var unpack = Path.Combine(root, "files"); Directory.CreateDirectory(unpack);
        var packagePath = Path.Combine(root, "update.zip");
        using (var packageRequest = new HttpRequestMessage(HttpMethod.Get, PackageUrl))
        using (var package = await client.SendAsync(packageRequest, HttpCompletionOption.ResponseHeadersRead, cancellation))
        {
            package.EnsureSuccessStatusCode();
            // This check only applies when a length header is sent; the byte count in the loop
            // enforces the same 4 GB cap either way.
            if (package.Content.Headers.ContentLength > 4L * 1024 * 1024 * 1024)
                throw new InvalidDataException("Update package exceeds 4 GB.");
            await using var input = await package.Content.ReadAsStreamAsync(cancellation);
            await using var output = File.Create(packagePath); var buffer = new byte[81920]; long total = 0; int read;
            while ((read = await input.ReadAsync(buffer, cancellation)) > 0)
            {
                total += read; if (total > 4L * 1024 * 1024 * 1024) throw new InvalidDataException("Update package exceeds 4 GB.");
                await output.WriteAsync(buffer.AsMemory(0, read), cancellation);
            }
        }

        status("Validating the desktop update…");
        await Task.Run(() => ExtractValidated(packagePath, unpack), cancellation);
        // The single executable found anywhere in the tree marks the application folder; its DLL
        // and runtime config must sit beside it.
        var exes = Directory.EnumerateFiles(unpack, "FNReplayStats.exe", SearchOption.AllDirectories).ToList();
        if (exes.Count != 1) throw new InvalidDataException("Update ZIP must contain exactly one FNReplayStats.exe.");
        string directory = Path.GetDirectoryName(exes[0])!;
        string library = Path.Combine(directory, "FNReplayStats.dll");
        if (!File.Exists(library) || !File.Exists(Path.Combine(directory, "FNReplayStats.runtimeconfig.json")))
            throw new InvalidDataException("Update ZIP is missing application files.");
        // Both the DLL's assembly version and the executable's file version must equal the
        // announced version after normalization, so contents that disagree with the version file
        // are rejected.
        if (Normalize(AssemblyName.GetAssemblyName(library).Version!) != available)
            throw new InvalidDataException("The update ZIP version does not match currentVersion.txt.");
        if (ParseVersion(FileVersionInfo.GetVersionInfo(exes[0]).FileVersion ?? "") != available)
            throw new InvalidDataException("The update executable version does not match currentVersion.txt.");
        return new PreparedUpdate(available, directory);
    }

    public static void ExtractValidated(string zipPath, string destination)
    {
        // The trailing separator stops the prefix test from accepting a sibling folder such as
        // files2 next to files.
        string full = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; long expanded = 0;
        using var archive = ZipFile.OpenRead(zipPath);
        if (archive.Entries.Count > 30000) throw new InvalidDataException("Update ZIP has too many files.");
        foreach (var item in archive.Entries)
        {
            string target = Path.GetFullPath(Path.Combine(full, item.FullName.Replace('/', Path.DirectorySeparatorChar)));
            // Entries are checked one at a time during extraction, so files from earlier entries
            // may already be on disk when a later one is rejected.
            if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase) || item.FullName.Contains(':') || item.FullName.Split('/', '\\').Any(p => p == ".."))
                throw new InvalidDataException("Unsafe path in update ZIP.");
            // The 12 GB cap sums each entry's declared uncompressed length; names ending in a
            // separator are treated as directories.
            expanded += item.Length; if (expanded > 12L * 1024 * 1024 * 1024) throw new InvalidDataException("Unpacked update exceeds 12 GB.");
            if (item.FullName.EndsWith('/') || item.FullName.EndsWith('\\')) Directory.CreateDirectory(target);
            else { Directory.CreateDirectory(Path.GetDirectoryName(target)!); item.ExtractToFile(target, true); }
        }
    }
    private static async Task<byte[]> ReadBounded(HttpResponseMessage response, int limit, CancellationToken cancellation)
    {
        await using var input = await response.Content.ReadAsStreamAsync(cancellation);
        using var output = new MemoryStream(); var buffer = new byte[1024]; int read;
        while ((read = await input.ReadAsync(buffer, cancellation)) > 0)
        {
            // The size is checked before writing, so a response of exactly 1024 bytes passes and
            // one more byte throws.
            if (output.Length + read > limit) throw new InvalidDataException("Version response is too large.");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
    public static void LaunchInstaller(PreparedUpdate update, string dataFolder)
    {
        // In single-file mode the script is copied to the update directory's parent rather than
        // into it.
        string script = Path.Combine(SingleFileRelease ? Path.GetDirectoryName(update.Directory)! : update.Directory, "ApplyUpdate.ps1");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "ApplyUpdate.ps1"), script, true);
        var startInfo = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true };
        foreach (string argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script,
            "-AppPid", Environment.ProcessId.ToString(), "-InstallDir", InstallDirectory, "-SourceDir", update.Directory, "-DataDir", dataFolder })
            startInfo.ArgumentList.Add(argument);
        if (SingleFileRelease)
        {
            startInfo.ArgumentList.Add("-SingleFile");
            startInfo.ArgumentList.Add("-ExecutableName");
            startInfo.ArgumentList.Add(Path.GetFileName(Environment.ProcessPath!));
        }
        // Disposing the Process object only releases its handle; the script keeps running after
        // this method returns.
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start the update installer.");
    }
}
