/*
 * Tests launching and version readiness against game folders laid out by hand, with no server, so
 * installIfNeeded stays false. Library and LayOutVersion write the version JSONs. Each launch is
 * given a TempDir.WriteJava script as the Java path, and the test reads the <script>.args file it
 * writes once the process exits. The file also covers per-version and global settings files and
 * the text built from sign-in exceptions.
 */
using CmlLib.Core.Auth;
using CmlLib.Core.Auth.Microsoft;
using JaldaVo.Models;
using XboxAuthNet.OAuth;
using JaldaVo.Services;

namespace JaldaVo.Tests;

public class LaunchServiceTests
{
    private static string Library(string path, string? rules = null)
        => $$"""{ "name": "x:{{Path.GetFileNameWithoutExtension(path)}}:1", "downloads": { "artifact": { "path": "{{path}}" } }{{(rules == null ? "" : ", \"rules\": " + rules)}} }""";

    /// <summary>
    /// extra is spliced in raw before "libraries", so a non-empty value must end with a comma, for
    /// example "jar": "base",.
    /// </summary>
    private static void LayOutVersion(TempDir game, string id, string extra, params string[] libraries)
        => game.Write($"versions/{id}/{id}.json",
            $$"""{ "id": "{{id}}", "type": "release", {{extra}} "libraries": [ {{string.Join(",", libraries)}} ] }""");

    [Fact]
    public async Task LaunchStartsJavaWithTheVersionsArgumentsAndTheOptions()
    {
        using var game = new TempDir();
        // The game arguments include two rule-gated blocks: the custom-resolution one should apply
        // because a width and height are passed, and the demo one should not.
        LayOutVersion(game, "1.20.1", """
            "mainClass": "net.minecraft.client.main.Main", "assetIndex": { "id": "5" },
            "arguments": {
              "jvm": [ "-Djava.library.path=${natives_directory}", "-cp", "${classpath}" ],
              "game": [ "--username", "${auth_player_name}", "--gameDir", "${game_directory}", "--assetIndex", "${assets_index_name}",
                { "rules": [ { "action": "allow", "features": { "has_custom_resolution": true } } ],
                  "value": [ "--width", "${resolution_width}", "--height", "${resolution_height}" ] },
                { "rules": [ { "action": "allow", "features": { "is_demo_user": true } } ], "value": "--demo" } ]
            },
            """,
            Library("a/b/1/b-1.jar"), Library("a/mac/1/mac-1.jar", """[ { "action": "allow", "os": { "name": "osx" } } ]"""));
        game.Write("versions/1.20.1/1.20.1.jar", "jar");
        game.Write("libraries/a/b/1/b-1.jar", "lib");
        string java = game.WriteJava("java.sh");

        using var service = new LaunchService();
        service.Configure(game.Path, "official", 4);
        // The extra JVM text has a double space, yet exactly three leading arguments are expected,
        // so empty parts are dropped when it is split.
        var option = LaunchService.BuildLaunchOption(MSession.CreateOfflineSession("Alex"), 2048, java,
            "-XX:+UseG1GC  -Dfoo=bar", 1280, 720);
        option.GameDirectory = Path.Combine(game.Path, "versions", "1.20.1"); // as BtnLaunch_Click does for an isolated version
        using var process = await service.LaunchAsync("1.20.1", option, installIfNeeded: false);
        await process.WaitForExitAsync();

        var args = File.ReadAllLines(java + ".args");
        string After(string flag) => args[Array.IndexOf(args, flag) + 1];
        Assert.Equal(["-Xmx2048m", "-XX:+UseG1GC", "-Dfoo=bar"], args[..3]);
        // The classpath lists libraries first and the version jar last, and the osx-only library
        // is left out.
        Assert.Equal(
            [Path.Combine(game.Path, "libraries", "a/b/1/b-1.jar"), Path.Combine(game.Path, "versions", "1.20.1", "1.20.1.jar")],
            After("-cp").Split(Path.PathSeparator));
        // The token after the classpath value must be the main class.
        Assert.Equal("net.minecraft.client.main.Main", After(After("-cp")));
        Assert.Equal("Alex", After("--username"));
        Assert.Equal(option.GameDirectory, After("--gameDir"));
        Assert.Equal("5", After("--assetIndex"));
        Assert.Equal(("1280", "720"), (After("--width"), After("--height")));
        Assert.DoesNotContain("--demo", args);
    }

    [Fact]
    public async Task LegacyVersionGetsLibraryPathClasspathAndFullScreen()
    {
        using var game = new TempDir();
        // A legacy version puts its game arguments in a single minecraftArguments string and has
        // no jvm list.
        LayOutVersion(game, "1.8.9", """
            "mainClass": "net.minecraft.client.main.Main",
            "minecraftArguments": "--username ${auth_player_name} --version ${version_name} --uuid ${auth_uuid}",
            """, Library("a/b/1/b-1.jar"));
        // The child inherits from 1.8.9 and overrides mainClass.
        LayOutVersion(game, "forge-1.8.9", """ "inheritsFrom": "1.8.9", "mainClass": "net.minecraft.launchwrapper.Launch", """,
            Library("f/g/1/g-1.jar"));
        string java = game.WriteJava("java.sh");

        using var service = new LaunchService();
        service.Configure(game.Path, "official", 4);
        var session = MSession.CreateOfflineSession("Steve");
        var option = LaunchService.BuildLaunchOption(session, 1024, java, fullScreen: true);
        using var process = await service.LaunchAsync("forge-1.8.9", option, installIfNeeded: false);
        await process.WaitForExitAsync();

        var args = File.ReadAllLines(java + ".args");
        // The natives folder sits under the launched child version, not under its parent.
        Assert.Equal("-Djava.library.path=" + Path.Combine(game.Path, "versions", "forge-1.8.9", "natives"), args[1]);
        // The classpath order is the child's library, then the parent's library, then the parent's
        // jar, since the child ships no jar.
        Assert.Equal(["g-1.jar", "b-1.jar", "1.8.9.jar"], args[3].Split(Path.PathSeparator).Select(Path.GetFileName));
        // fullScreen: true appends --fullscreen after the expanded game arguments.
        Assert.Equal(["net.minecraft.launchwrapper.Launch", "--username", "Steve", "--version", "forge-1.8.9",
            "--uuid", session.UUID, "--fullscreen"], args[4..]);
        // The offline UUID is derived from the name alone, so creating a second session for Steve
        // gives the same value.
        Assert.Equal(session.UUID, MSession.CreateOfflineSession("Steve").UUID);
    }

    [Fact]
    public void IsVersionReadyNeedsJarParentAssetIndexAndThisOsLibraries()
    {
        using var game = new TempDir();
        string onlyOn(string os) => $$"""[ { "action": "allow", "os": { "name": "{{os}}" } } ]""";
        // base has a library for all OSes, one windows-only and one osx-only. Only the first two
        // are written to disk.
        LayOutVersion(game, "base", """ "assetIndex": { "id": "5" }, """,
            Library("w/all/1/all-1.jar"), Library("w/win/1/win-1.jar", onlyOn("windows")), Library("w/mac/1/mac-1.jar", onlyOn("osx")));
        game.Write("versions/base/base.jar", "jar");
        game.Write("assets/indexes/5.json", "{}");
        game.Write("libraries/w/all/1/all-1.jar", "lib");
        game.Write("libraries/w/win/1/win-1.jar", "lib");
        // loader has no files of its own, so its readiness must come from base.
        LayOutVersion(game, "loader", """ "inheritsFrom": "base", """);
        LayOutVersion(game, "orphan", """ "inheritsFrom": "gone", """);
        LayOutVersion(game, "nojar", "");
        // noindex borrows base's jar but names asset index 6, which does not exist.
        LayOutVersion(game, "noindex", """ "assetIndex": { "id": "6" }, "jar": "base", """);
        // nolib borrows base's jar, but its windows-only library is missing.
        LayOutVersion(game, "nolib", """ "jar": "base", """, Library("w/none/1/none-1.jar", onlyOn("windows")));
        // A version folder with no JSON is left out of the local list.
        Directory.CreateDirectory(Path.Combine(game.Path, "versions", "empty"));

        using var service = new LaunchService();
        service.Configure(game.Path, "official", 4);
        Assert.True(service.IsVersionReady("base"));
        Assert.True(service.IsVersionReady("loader"));
        Assert.False(service.IsVersionReady("orphan"));
        Assert.False(service.IsVersionReady("nojar"));
        Assert.False(service.IsVersionReady("noindex"));
        Assert.False(service.IsVersionReady("nolib"));
        // The expected list is sorted by name and omits empty.
        Assert.Equal(["base", "loader", "noindex", "nojar", "nolib", "orphan"], service.GetLocalVersions());

        File.Delete(Path.Combine(game.Path, "libraries/w/win/1/win-1.jar"));
        // Readiness reflects the disk at the time of the call: deleting the windows-only library
        // flips base to not ready.
        Assert.False(service.IsVersionReady("base"));
    }

    [Fact]
    public void VersionSettingsRoundTripInsideTheVersionFolder()
    {
        using var game = new TempDir();
        // With no saved file, a version defaults to isolated.
        Assert.True(ConfigService.LoadVersion(game.Path, "1.20.1").IsVersionIsolated);
        ConfigService.SaveVersion(game.Path, "1.20.1",
            new() { IsVersionIsolated = false, RamMb = 3072, JavaPath = "/opt/java", Description = "整合包" });
        var loaded = ConfigService.LoadVersion(game.Path, "1.20.1");
        Assert.Equal((false, 3072, "/opt/java", "整合包"), (loaded.IsVersionIsolated, loaded.RamMb, loaded.JavaPath, loaded.Description));
        // Saving writes exactly one file into the version folder.
        Assert.Single(Directory.GetFiles(Path.Combine(game.Path, "versions", "1.20.1")));
    }

    [Fact]
    public void GlobalSettingsRoundTripAndDefaultToTheGameFolderBesideTheLauncher()
    {
        using var home = new TempDir();
        // Redirecting XDG_CONFIG_HOME moves the global config into the temp folder; the old value
        // is restored in finally.
        string? saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home.Path);
        try
        {
            Assert.Equal(ConfigService.DefaultGamePath(), ConfigService.LoadGlobal().GamePath);
            ConfigService.SaveGlobal(new AppConfig { GamePath = "/games/mc", LastUsername = "Alex", ThemeColor = "#2E9D5B", MaxDownloadThreads = 8 });
            var loaded = ConfigService.LoadGlobal();
            Assert.Equal(("/games/mc", "Alex", "#2E9D5B", 8), (loaded.GamePath, loaded.LastUsername, loaded.ThemeColor, loaded.MaxDownloadThreads));
            Assert.StartsWith(Path.Combine(home.Path, "SGCL"), ConfigService.AccountStorePath);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved); }
    }

    [Fact]
    public void SignInFailuresAreDescribedFromTheWholeExceptionTree()
    {
        // The error string must draw on both inner exceptions of the AggregateException, including
        // the inner exception nested inside the second one.
        string text = LaunchService.DescribeLoginException(new AggregateException(
            new MicrosoftOAuthException("service_unreachable", "no service"),
            new InvalidOperationException("outer", new JEAuthException("NoXboxProfile", ""))));

        // Each OAuth error code, its description, the outer messages and the JE auth type must
        // appear under the labels shown.
        Assert.Contains("错误代码：service_unreachable", text);
        Assert.Contains("说明：no service", text);
        Assert.Contains("• outer", text);
        Assert.Contains("类型：NoXboxProfile", text);
    }
}
