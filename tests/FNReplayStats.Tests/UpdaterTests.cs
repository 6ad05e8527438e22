/*
 * Tests the desktop updater and the cleanup of an old install layout without reaching any outside
 * host. Update packages are zipped in memory from real assemblies written with
 * PersistedAssemblyBuilder. Check serves the version text and the package from an HttpListener on
 * loopback, and a delegating handler moves every request onto that port, so DesktopUpdater keeps
 * its fixed URLs. Cleanup tests lay out install, bundle and outside folders, including a symbolic
 * link, run LegacyInstallCleanup.Run, and check which files survive.
 */
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;

namespace FNReplayStats.Tests;

public class UpdaterTests
{
    /// <summary>Writes an assembly named FNReplayStats with the given versions, as a release build would.</summary>
    static void Assembly(string path, string version, string? name = null)
    {
        // A different name makes the file an unrelated assembly, which the untouched-install test
        // relies on.
        var builder = new PersistedAssemblyBuilder(new AssemblyName(name ?? "FNReplayStats") { Version = new Version(version) }, typeof(object).Assembly);
        builder.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor([typeof(string)])!, [version]));
        // Save needs at least one defined type, which is why a single public type is created here.
        builder.DefineDynamicModule(name ?? "FNReplayStats").DefineType("Entry", TypeAttributes.Public).CreateType();
        builder.Save(path);
    }

    static byte[] Package(string dllVersion, string exeVersion, params string[] extra)
    {
        var folder = TestData.Folder();
        Assembly(Path.Combine(folder, "FNReplayStats.dll"), dllVersion);
        Assembly(Path.Combine(folder, "FNReplayStats.exe"), exeVersion);
        using var buffer = new MemoryStream();
        // The archive is disposed before ToArray so its central directory is written; reading the
        // buffer any earlier gives an incomplete zip.
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(Path.Combine(folder, "FNReplayStats.dll"), "app/FNReplayStats.dll");
            zip.CreateEntryFromFile(Path.Combine(folder, "FNReplayStats.exe"), "app/FNReplayStats.exe");
            // Every package gets a runtimeconfig entry, and extra entries let tests inject bad or
            // duplicate paths.
            foreach (var name in extra.Append("app/FNReplayStats.runtimeconfig.json"))
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write("{}");
        }
        return buffer.ToArray();
    }

    /// <summary>
    /// Serves the version text and the package on 127.0.0.1, and runs one update check whose
    /// fixed URLs the given HttpClient sends there.
    /// </summary>
    static async Task<(PreparedUpdate? Update, List<string> Status, string DataFolder)> Check(string version, byte[]? package = null)
    {
        using var listener = new HttpListener();
        var port = Random.Shared.Next(20000, 60000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serving = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // Stopping the listener makes GetContextAsync throw, and that ends the serving
                // loop.
                try { context = await listener.GetContextAsync(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
                // The version URL path gets the version text; every other path gets the package,
                // or an empty body when none was given.
                var body = context.Request.Url!.AbsolutePath == DesktopUpdater.VersionUrl.AbsolutePath ? System.Text.Encoding.UTF8.GetBytes(version) : package ?? [];
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
        using var client = new HttpClient(new ToLoopback(port));
        var status = new List<string>();
        var data = TestData.Folder();
        // The finally block stops the server and awaits the loop even when CheckAndPrepare throws,
        // as it does in the refused-package tests.
        try { return (await new DesktopUpdater(client).CheckAndPrepare(data, status.Add, CancellationToken.None), status, data); }
        finally { listener.Stop(); await serving; }
    }

    sealed class ToLoopback(int port) : DelegatingHandler(new HttpClientHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the scheme, host and port are replaced, so the server can still tell version
            // and package requests apart by their path.
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, cancellationToken);
        }
    }

    [Fact]
    public async Task AnInstalledVersionIsReportedUpToDateAndNothingIsPrepared()
    {
        // ToString(3) gives major.minor.build, and the trailing newline checks that the reply is
        // trimmed.
        var (update, status, data) = await Check(DesktopUpdater.InstalledVersion.ToString(3) + "\n");
        Assert.Null(update);
        Assert.EndsWith("is up to date", status[^1]);
        // When nothing newer exists, no Updates folder is created.
        Assert.False(Directory.Exists(Path.Combine(data, "Updates")));
    }

    [Fact]
    public async Task ANewerVersionIsDownloadedValidatedAndPrepared()
    {
        var (update, _, data) = await Check("\uFEFF2.0.1", Package("2.0.1.0", "2.0.1.0"));
        Assert.Equal(new Version(2, 0, 1, 0), update!.Version);
        Assert.StartsWith(Path.Combine(data, "Updates"), update.Directory);
        // The runtimeconfig file sits at the top of the prepared folder, so the package's app/
        // prefix is stripped.
        Assert.True(File.Exists(Path.Combine(update.Directory, "FNReplayStats.runtimeconfig.json")));
    }

    [Theory]
    [InlineData("../outside.txt", "2.0.1.0", "Unsafe path")]
    [InlineData("second/FNReplayStats.exe", "2.0.1.0", "exactly one")]
    [InlineData("", "2.0.0.0", "does not match")]
    public async Task UnsafeAmbiguousOrMismatchedPackagesAreRefused(string extra, string dllVersion, string message)
    {
        var package = Package(dllVersion, "2.0.1.0", extra.Length > 0 ? [extra] : []);
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => Check("2.0.1", package));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void VersionsNeedOneToFourNumbers()
    {
        Assert.Equal(new Version(3, 0, 0, 0), DesktopUpdater.ParseVersion(" 3 "));
        Assert.Equal(new Version(1, 2, 3, 0), DesktopUpdater.ParseVersion("\uFEFF1.2.3\r\n"));
        Assert.Throws<InvalidDataException>(() => DesktopUpdater.ParseVersion("v1.2"));
        Assert.Throws<InvalidDataException>(() => DesktopUpdater.ParseVersion("1.2.3.4.5"));
        // 99999999999 exceeds Int32.MaxValue, so a part too large for an int is refused, just as a
        // prefix letter or a fifth part is.
        Assert.Throws<InvalidDataException>(() => DesktopUpdater.ParseVersion("99999999999.1"));
    }

    static string Write(string root, string relative, string text = "x")
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void TheOldLayoutIsClearedButLinksAndOtherFilesAreKept()
    {
        // Themes exists in both the bundle and the install; Data in the install is a link to an
        // outside folder; clrjit.dll and notes.txt exist only in the install.
        var (install, bundle, outside) = (TestData.Folder(), TestData.Folder(), TestData.Folder());
        Assembly(Path.Combine(install, "FNReplayStats.dll"), "1.0.0.0");
        Write(bundle, "Themes/themes.json"); Write(install, "Themes/themes.json");
        Write(bundle, "Data/lookups.json"); Write(outside, "lookups.json");
        Directory.CreateSymbolicLink(Path.Combine(install, "Data"), outside);
        Write(install, "clrjit.dll"); Write(install, "notes.txt");

        LegacyInstallCleanup.Run(install, bundle);

        // The old entry dll, clrjit.dll and Themes are removed, while the file behind the link and
        // the unrelated notes stay.
        Assert.False(File.Exists(Path.Combine(install, "FNReplayStats.dll")));
        Assert.False(File.Exists(Path.Combine(install, "clrjit.dll")));
        Assert.False(Directory.Exists(Path.Combine(install, "Themes")));
        Assert.True(File.Exists(Path.Combine(outside, "lookups.json")));
        Assert.True(File.Exists(Path.Combine(install, "notes.txt")));
    }

    [Fact]
    public void AnInstallWithoutTheOldEntryAssemblyIsLeftAlone()
    {
        var (install, bundle) = (TestData.Folder(), TestData.Folder());
        // Because the dll has a different assembly name, neither run deletes anything, even a file
        // the bundle also has or when the bundle is the install itself.
        Assembly(Path.Combine(install, "FNReplayStats.dll"), "1.0.0.0", "SomethingElse");
        Write(bundle, "clrjit.dll"); Write(install, "clrjit.dll");

        LegacyInstallCleanup.Run(install, bundle);
        LegacyInstallCleanup.Run(install, install);

        Assert.True(File.Exists(Path.Combine(install, "FNReplayStats.dll")));
        Assert.True(File.Exists(Path.Combine(install, "clrjit.dll")));
    }
}
