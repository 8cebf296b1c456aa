/*
 * Runs LaunchService and LoaderService installs against a LocalServer. The constructor points the
 * services' static server addresses at that server and registers a small manifest, one version
 * JSON, its jar, libraries, natives and one asset, so every install reads only those fixed bodies.
 * Each test adds the loader responses it needs, installs into a fresh TempDir, and checks three
 * things: the returned version id, the files on disk, and the requests the server recorded. The
 * addresses are statics, so these tests rely on the assembly-wide switch that turns off parallel
 * test runs.
 */
using System.IO.Compression;
using CmlLib.Core.FileExtractors;
using CmlLib.Core.VersionLoader;
using JaldaVo.Services;

namespace JaldaVo.Tests;

/// <summary>
/// xUnit builds a new instance per test, so each test gets its own server, game folder and service,
/// and Dispose releases all three.
/// </summary>
public class InstallTests : IDisposable
{
    private readonly LocalServer _server = new();
    private readonly TempDir _game = new();
    private readonly LaunchService _service = new();
    /// <summary>
    /// The same hash appears in the asset index and in the served path. Its first two characters
    /// name the object folder, so the asset is served at assets/ab/&lt;hash&gt; and expected under
    /// assets/objects/ab/&lt;hash&gt;.
    /// </summary>
    private const string AssetHash = "ab0123456789";

    public InstallTests()
    {
        string u = _server.Url;
        // These fields are static, so they keep this server's address until the next test's
        // constructor overwrites them.
        MojangJsonVersionLoaderV2.DefaultManifestUrl = u + "manifest.json";
        AssetFileExtractor.DefaultServer = u + "assets";
        FabricService.OfficialMeta = u + "fabric/";
        // The manifest holds two entries, a release and a snapshot, and the listing test expects
        // them in exactly this order.
        _server.Add("/manifest.json", $$"""
            { "versions": [ { "id": "1.20.1", "type": "release", "url": "{{u}}v/1.20.1.json" },
                            { "id": "23w13a", "type": "snapshot", "url": "{{u}}v/23w13a.json" } ] }
            """);
        // The version JSON covers four library kinds: a plain artifact; an osx-only artifact whose
        // url the server does not serve; a Maven-style entry with only a name and a repository
        // url; and a natives entry with one classifier per OS.
        _server.Add("/v/1.20.1.json", $$"""
            { "id": "1.20.1", "type": "release", "mainClass": "net.minecraft.client.main.Main",
              "downloads": { "client": { "url": "{{u}}client.jar", "size": 6 } },
              "assetIndex": { "id": "5", "url": "{{u}}index.json" },
              "libraries": [
                { "name": "a:b:1", "downloads": { "artifact": { "path": "a/b/1/b-1.jar", "url": "{{u}}lib/b.jar", "size": 3 } } },
                { "name": "a:mac:1", "downloads": { "artifact": { "path": "a/mac/1/mac-1.jar", "url": "{{u}}missing.jar" } },
                  "rules": [ { "action": "allow", "os": { "name": "osx" } } ] },
                { "name": "m:n:2", "url": "{{u}}maven/" },
                { "name": "o:lwjgl-platform:3", "natives": { "linux": "natives-linux", "windows": "natives-windows", "osx": "natives-osx" },
                  "downloads": { "classifiers": {
                    "natives-linux": { "path": "o/p/3/p-3-natives-linux.jar", "url": "{{u}}lib/native.jar" },
                    "natives-windows": { "path": "o/p/3/p-3-natives-windows.jar", "url": "{{u}}lib/native.jar" },
                    "natives-osx": { "path": "o/p/3/p-3-natives-osx.jar", "url": "{{u}}lib/native.jar" } } } } ] }
            """);
        _server.Add("/client.jar", "client");
        _server.Add("/lib/b.jar", "lib");
        _server.Add("/lib/native.jar", "native");
        // The Maven name m:n:2 under the repository url resolves to
        // group/artifact/version/artifact-version.jar, which here is maven/m/n/2/n-2.jar.
        _server.Add("/maven/m/n/2/n-2.jar", "maven");
        // The asset index declares size 4, which matches the four-byte body "icon" served under
        // the hash.
        _server.Add("/index.json", $$"""{ "objects": { "icons/icon.png": { "hash": "{{AssetHash}}", "size": 4 } } }""");
        _server.Add($"/assets/ab/{AssetHash}", "icon");
        LoaderService.ForgeMaven = u + "forge-maven/";
        LoaderService.Mirror = u + "mirror/";
        LoaderService.NeoForgeMaven = u + "neo/";
        // The service is configured on the temporary game folder before any test runs.
        _service.Configure(_game.Path, "official", 4);
    }

    public void Dispose()
    {
        _service.Dispose();
        _server.Dispose();
        _game.Dispose();
    }

    /// <summary>
    /// Reads an installed file relative to the game folder; a missing file makes File.ReadAllText
    /// throw, which fails the test.
    /// </summary>
    private string Installed(string relative) => File.ReadAllText(Path.Combine(_game.Path, relative));

    [Fact]
    public async Task OnlineListAndVanillaInstallFromTheManifest()
    {
        var online = await _service.GetOnlineVersionsAsync();
        Assert.Equal([("1.20.1", "release"), ("23w13a", "snapshot")], online.Select(v => (v.Name, v.Type)));

        var progress = new List<int>();
        // SyncProgress records each report during the call, so the list is complete as soon as the
        // await returns.
        string id = await _service.InstallVersionToAsync("1.20.1", _game.Path, "official", 4, "vanilla",
            progress: new SyncProgress<CmlLib.Core.Installers.InstallerProgressChangedEventArgs>(e => progress.Add(e.ProgressedTasks)));

        Assert.Equal("1.20.1", id);
        Assert.True(_service.IsVersionReady("1.20.1"));
        Assert.Equal("client", Installed("versions/1.20.1/1.20.1.jar"));
        Assert.Equal("maven", Installed("libraries/m/n/2/n-2.jar"));
        // Only the linux classifier is expected on disk from the natives map.
        Assert.Equal("native", Installed("libraries/o/p/3/p-3-natives-linux.jar"));
        Assert.Equal("icon", Installed($"assets/objects/ab/{AssetHash}"));
        // The osx-only library is skipped, so its unserved url is never fetched and cannot fail
        // the install.
        Assert.False(File.Exists(Path.Combine(_game.Path, "libraries/a/mac/1/mac-1.jar")));
        Assert.Equal(5, progress.Max());

        // what is in place with the right size is not fetched again
        int asked = _server.Requests.Count;
        // The requests recorded before this call are skipped by count. Only the reinstall's
        // requests are checked, and no .jar may be fetched again.
        await _service.InstallVersionToAsync("1.20.1", _game.Path, "official", 4, "vanilla");
        Assert.DoesNotContain(_server.Requests.Skip(asked), r => r.AbsolutePath.EndsWith(".jar"));
    }

    [Fact]
    public async Task FabricInstallWritesTheNewestStableLoaderProfileAndItsLibraries()
    {
        string u = _server.Url;
        // The unstable 0.15.0 comes first in the list; the install is expected to pass over it and
        // take 0.14.22, the entry marked stable.
        _server.Add("/fabric/versions/loader/1.20.1", """
            [ { "loader": { "version": "0.15.0", "stable": false } }, { "loader": { "version": "0.14.22", "stable": true } } ]
            """);
        // The profile URL carries both the game and loader versions. Its inheritsFrom names
        // 1.20.1, which the constructor's vanilla files provide.
        _server.Add("/fabric/versions/loader/1.20.1/0.14.22/profile/json", $$"""
            { "id": "fabric-loader-0.14.22-1.20.1", "inheritsFrom": "1.20.1", "mainClass": "net.fabricmc.loader.impl.launch.knot.KnotClient",
              "libraries": [ { "name": "net.fabricmc:fabric-loader:0.14.22", "url": "{{u}}maven/" } ] }
            """);
        // The library name net.fabricmc:fabric-loader:0.14.22 resolves under the maven url to this
        // path.
        _server.Add("/maven/net/fabricmc/fabric-loader/0.14.22/fabric-loader-0.14.22.jar", "loader");

        string id = await _service.InstallVersionToAsync("1.20.1", _game.Path, "official", 4, "fabric");

        Assert.Equal("fabric-loader-0.14.22-1.20.1", id);
        Assert.True(_service.IsVersionReady(id));
        Assert.Equal("loader", Installed("libraries/net/fabricmc/fabric-loader/0.14.22/fabric-loader-0.14.22.jar"));
        // The new profile id must also appear among the local versions.
        Assert.Contains(id, _service.GetLocalVersions());
    }

    [Fact]
    public async Task ForgeAndNeoForgeVersionListsNewestFirst()
    {
        // Forge Maven lists entries as <game>-<forge>. The asserts below keep only entries whose
        // game part equals the asked version, with that prefix removed.
        _server.Add("/forge-maven/net/minecraftforge/forge/maven-metadata.xml", """
            <metadata><versioning><versions>
              <version>1.20-46.0.14</version><version>1.20.1-47.1.0</version>
              <version>1.20.1-47.10.0</version><version>1.20.1-47.2.0</version>
            </versions></versioning></metadata>
            """);
        _server.Add("/mirror/forge/minecraft/1.20.1", """[ { "version": "47.1.0" }, { "version": "47.2.0" } ]""");
        // NeoForge versions map to game versions by their first two numbers: 21.1.x goes with
        // 1.21.1, 21.0.x with 1.21, and 20.2.3-beta with 1.20.2.
        _server.Add("/neo/api/maven/versions/releases/net/neoforged/neoforge",
            """{ "versions": [ "20.2.3-beta", "21.0.1", "21.1.5", "21.1.77", "21.10.2" ] }""");

        // 47.10.0 sorting above 47.2.0 shows numeric, not string, ordering. The 1.20 entry is
        // dropped even though it shares the text prefix.
        Assert.Equal(["47.10.0", "47.2.0", "47.1.0"], await LoaderService.GetForgeVersionsAsync("1.20.1", false));
        // For 1.20, the 1.20.1-* entries are excluded, so the match is on the whole game part.
        Assert.Equal(["46.0.14"], await LoaderService.GetForgeVersionsAsync("1.20", false));
        // With true, the result equals the mirror's list (which lacks 47.10.0), sorted newest
        // first.
        Assert.Equal(["47.2.0", "47.1.0"], await LoaderService.GetForgeVersionsAsync("1.20.1", true));
        // 21.10.2 is not taken for 1.21.1, and 21.1.77 sorts above 21.1.5 numerically.
        Assert.Equal(["21.1.77", "21.1.5"], await LoaderService.GetNeoForgeVersionsAsync("1.21.1"));
        Assert.Equal(["21.0.1"], await LoaderService.GetNeoForgeVersionsAsync("1.21"));
        Assert.Equal(["20.2.3-beta"], await LoaderService.GetNeoForgeVersionsAsync("1.20.2"));
    }

    [Fact]
    public async Task ForgeInstallRunsTheOfficialInstallerWithJavaAndReturnsItsVersionId()
    {
        // Builds an in-memory installer jar holding only a version.json, whose id the install is
        // expected to return.
        var jar = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable. Disposing the ZipArchive writes the central
        // directory, so ToArray after the using block yields a complete archive.
        using (var zip = new ZipArchive(jar, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(zip.CreateEntry("version.json").Open()))
            writer.Write("""{ "id": "1.20.1-forge-47.2.0" }""");
        string installerPath = "net/minecraftforge/forge/1.20.1-47.2.0/forge-1.20.1-47.2.0-installer.jar";
        // The same bytes sit at both the Forge Maven and the mirror paths, so the test passes
        // whichever source the install uses.
        _server.Files["/forge-maven/" + installerPath] = _server.Files["/mirror/maven/" + installerPath] = jar.ToArray();
        using var tools = new TempDir();
        // The script's echo goes to stdout, and the test expects that line to arrive through
        // loaderProgress.
        string java = tools.WriteJava("java.sh", "echo installing client\n");
        var lines = new List<string>();

        string id = await _service.InstallVersionToAsync("1.20.1", _game.Path, "official", 4, "forge", "47.2.0", java,
            loaderProgress: new SyncProgress<string>(lines.Add));

        Assert.Equal("1.20.1-forge-47.2.0", id);
        var args = File.ReadAllLines(java + ".args");
        // The recorded arguments are -jar, then the installer path, then --installClient and the
        // game folder.
        Assert.Equal(["-jar", "--installClient", _game.Path], [args[0], args[2], args[3]]);
        Assert.EndsWith("forge-1.20.1-47.2.0-installer.jar", args[1]);
        Assert.Contains("installing client", lines);
        Assert.True(File.Exists(Path.Combine(_game.Path, "launcher_profiles.json")));

        // A script that exits with status 3 must make the install throw InvalidOperationException.
        string failing = tools.WriteJava("failing.sh", "exit 3\n");
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _service.InstallVersionToAsync("1.20.1", _game.Path, "official", 4, "forge", "47.2.0", failing));
        // A NeoForge install with a whitespace-only loader version is rejected with the same
        // exception type.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _service.InstallVersionToAsync("1.20.1", _game.Path, "official", 4, "neoforge", " ", java));
    }
}

/// <summary>Reports on the caller's thread, so the test reads every report once the call returns.</summary>
sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts to a captured context, this calls the callback inline.
    /// </summary>
    public void Report(T value) => report(value);
}
