// Stand-in for CmlLib.Core (not served by any registry here): the game folder, the launcher's
// parameters and the launcher itself, with only the members JaldaVo calls.
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CmlLib.Core.Auth;
using CmlLib.Core.FileExtractors;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;
using CmlLib.Core.Version;
using CmlLib.Core.VersionLoader;
using CmlLib.Core.VersionMetadata;

namespace CmlLib.Core;

/// <summary>A .minecraft folder: versions/, libraries/ and assets/ below it.</summary>
public class MinecraftPath
{
    public MinecraftPath(string basePath)
    {
        BasePath = Path.GetFullPath(basePath);
        Versions = Path.Combine(BasePath, "versions");
        Library = Path.Combine(BasePath, "libraries");
        Assets = Path.Combine(BasePath, "assets");
    }

    public string BasePath { get; }
    public string Versions { get; }
    public string Library { get; }
    public string Assets { get; }

    public string GetVersionJsonPath(string id) => Path.Combine(Versions, id, id + ".json");
    public string GetVersionJarPath(string id) => Path.Combine(Versions, id, id + ".jar");
    public string GetNativePath(string id) => Path.Combine(Versions, id, "natives");
    public string GetIndexFilePath(string assetId) => Path.Combine(Assets, "indexes", assetId + ".json");
}

/// <summary>Bytes downloaded so far of all that an install fetches.</summary>
public readonly record struct ByteProgress(long TotalBytes, long ProgressedBytes);

public class MinecraftLauncherParameters
{
    public required MinecraftPath MinecraftPath { get; set; }
    public required HttpClient HttpClient { get; set; }
    public required MojangJsonVersionLoaderV2 VersionLoader { get; set; }
    public IReadOnlyList<IFileExtractor>? FileExtractors { get; set; }
    public required ParallelGameInstaller GameInstaller { get; set; }

    public static MinecraftLauncherParameters CreateDefault(MinecraftPath path, HttpClient http) => new()
    {
        MinecraftPath = path,
        HttpClient = http,
        VersionLoader = new MojangJsonVersionLoaderV2(path, http),
        FileExtractors = [new LibraryFileExtractor(), new AssetFileExtractor()],
        GameInstaller = new ParallelGameInstaller(4, 16, 100, http),
    };
}

public class MinecraftLauncher
{
    private readonly MinecraftLauncherParameters _p;

    public MinecraftLauncher(MinecraftLauncherParameters parameters) => _p = parameters;

    public event EventHandler<InstallerProgressChangedEventArgs>? FileProgressChanged;

    public Task<IReadOnlyList<IVersionMetadata>> GetAllVersionsAsync() => _p.VersionLoader.GetVersionMetadatasAsync();

    /// <summary>Fetches the version (parent first), its client jar, libraries, natives, asset index and objects.</summary>
    public async Task InstallAsync(string version, IProgress<InstallerProgressChangedEventArgs>? fileProgress,
        IProgress<ByteProgress>? byteProgress, CancellationToken cancellationToken)
    {
        var v = await _p.VersionLoader.GetVersionAsync(version, cancellationToken);
        var files = new List<GameFile>();
        for (var x = v; x != null; x = x.Parent)
        {
            if (x.Root["downloads"]?["client"] is JsonObject client)
                files.Add(new GameFile(x.Id + ".jar", _p.MinecraftPath.GetVersionJarPath(x.Id),
                    VersionJson.Str(client["url"]), VersionJson.Long(client["size"])));
        }
        foreach (var extractor in _p.FileExtractors ?? [])
            files.AddRange(await extractor.ExtractAsync(_p.MinecraftPath, v, _p.HttpClient, cancellationToken));

        var relay = new Relay<InstallerProgressChangedEventArgs>(e =>
        {
            FileProgressChanged?.Invoke(this, e);
            fileProgress?.Report(e);
        });
        await _p.GameInstaller.InstallAsync(files, relay, byteProgress, cancellationToken);
    }

    public async Task<Process> InstallAndBuildProcessAsync(string version, MLaunchOption option)
    {
        await InstallAsync(version, null, null, CancellationToken.None);
        return await BuildProcessAsync(version, option);
    }

    /// <summary>The game's process, not yet started.</summary>
    public async Task<Process> BuildProcessAsync(string version, MLaunchOption option)
    {
        var path = _p.MinecraftPath;
        var v = await _p.VersionLoader.GetVersionAsync(version, CancellationToken.None);
        string gameDir = Path.GetFullPath(option.GameDirectory ?? path.BasePath);
        Directory.CreateDirectory(gameDir);
        string natives = path.GetNativePath(v.Id);
        var libraries = v.LibraryFiles().ToList();
        ExtractNatives(libraries.Where(l => l.IsNative).Select(l => Path.Combine(path.Library, l.Path)), natives);
        string classpath = string.Join(Path.PathSeparator, libraries.Where(l => !l.IsNative)
            .Select(l => Path.Combine(path.Library, l.Path))
            .Append(path.GetVersionJarPath(v.JarId)).Distinct());

        var session = option.Session ?? MSession.CreateOfflineSession("Player");
        var values = new Dictionary<string, string>
        {
            ["auth_player_name"] = session.Username,
            ["version_name"] = v.Id,
            ["game_directory"] = gameDir,
            ["assets_root"] = path.Assets,
            ["game_assets"] = path.Assets,
            ["assets_index_name"] = VersionJson.Str(v.AssetIndex?["id"]) ?? "legacy",
            ["auth_uuid"] = session.UUID,
            ["auth_access_token"] = session.AccessToken,
            ["auth_session"] = session.AccessToken,
            ["user_type"] = session.UserType,
            ["version_type"] = v.Get("type") ?? "release",
            ["natives_directory"] = natives,
            ["launcher_name"] = "CmlLib",
            ["launcher_version"] = "4",
            ["classpath"] = classpath,
            ["classpath_separator"] = Path.PathSeparator.ToString(),
            ["library_directory"] = path.Library,
            ["clientid"] = "",
            ["auth_xuid"] = session.Xuid ?? "",
            ["user_properties"] = "{}",
            ["resolution_width"] = option.ScreenWidth.ToString(),
            ["resolution_height"] = option.ScreenHeight.ToString(),
        };
        var features = new Dictionary<string, bool>
        {
            ["has_custom_resolution"] = !option.FullScreen && option.ScreenWidth > 0 && option.ScreenHeight > 0,
        };

        var args = new List<string>();
        if (option.MaximumRamMb > 0) args.Add($"-Xmx{option.MaximumRamMb}m");
        args.AddRange(option.ExtraJvmArguments?.Select(a => a.Value) ?? []);
        var jvm = v.Arguments("jvm", features).ToList();
        args.AddRange(jvm.Count > 0 ? jvm : ["-Djava.library.path=${natives_directory}", "-cp", "${classpath}"]);
        args.Add(v.Get("mainClass") ?? throw new InvalidOperationException($"{v.Id} has no main class"));
        var game = v.Get("minecraftArguments") is { } legacy
            ? legacy.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList()
            : v.Arguments("game", features).ToList();
        args.AddRange(game);
        if (option.FullScreen) args.Add("--fullscreen");
        else if (features["has_custom_resolution"] && !game.Contains("--width"))
            args.AddRange(["--width", "${resolution_width}", "--height", "${resolution_height}"]);

        var psi = new ProcessStartInfo(string.IsNullOrWhiteSpace(option.JavaPath) ? "java" : option.JavaPath)
        {
            WorkingDirectory = gameDir,
            UseShellExecute = false,
        };
        foreach (var arg in args)
            psi.ArgumentList.Add(Regex.Replace(arg, @"\$\{(\w+)\}",
                m => values.TryGetValue(m.Groups[1].Value, out var s) ? s : m.Value));
        return new Process { StartInfo = psi };
    }

    private static void ExtractNatives(IEnumerable<string> jars, string dir)
    {
        foreach (var jar in jars.Where(File.Exists))
        {
            using var zip = ZipFile.OpenRead(jar);
            foreach (var entry in zip.Entries)
            {
                if (entry.FullName.StartsWith("META-INF", StringComparison.OrdinalIgnoreCase) || entry.FullName.EndsWith('/'))
                    continue;
                var dest = Path.GetFullPath(Path.Combine(dir, entry.FullName));
                if (!dest.StartsWith(Path.GetFullPath(dir), StringComparison.Ordinal)) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                entry.ExtractToFile(dest, overwrite: true);
            }
        }
    }

    private sealed class Relay<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
