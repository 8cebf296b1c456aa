/*
 * Installs a Fabric version: it fetches the loader list for a game version from the official or
 * mirror metadata endpoint, downloads the chosen loader's profile JSON, saves it as a local
 * version and lets CmlLib's launcher install that version to fetch its libraries. It returns the
 * profile's id, which is both the folder name and the launchable version name.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json.Nodes;
using CmlLib.Core;

namespace JaldaVo.Services;

/// <summary>Fabric 安装：最新稳定版加载器的 profile 写入 versions，再补全其依赖库。</summary>
public static class FabricService
{
    internal static string OfficialMeta = "https://meta.fabricmc.net/v2/";
    internal static string MirrorMeta = "https://bmclapi2.bangbang93.com/fabric-meta/v2/";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>安装到 path，返回可启动的版本名。</summary>
    public static async Task<string> InstallAsync(string gameVersion, MinecraftPath path, bool useMirror,
        IProgress<string>? progress, CancellationToken cancellationToken)
    {
        string meta = useMirror ? MirrorMeta : OfficialMeta;
        progress?.Report($"正在获取 {gameVersion} 的 Fabric 加载器列表...");
        var loaders = JsonNode.Parse(await Http.GetStringAsync($"{meta}versions/loader/{gameVersion}", cancellationToken)) as JsonArray ?? [];
        // Prefers the first entry marked stable, else the first entry; an empty or non-array
        // response throws.
        var pick = loaders.FirstOrDefault(l => l?["loader"]?["stable"]?.GetValue<bool>() == true) ?? loaders.FirstOrDefault()
            ?? throw new InvalidOperationException($"{gameVersion} 没有可用的 Fabric 加载器");
        string loader = pick["loader"]?["version"]?.GetValue<string>() ?? throw new InvalidDataException("加载器列表缺少版本号");

        progress?.Report($"正在安装 Fabric {loader}...");
        string profile = await Http.GetStringAsync($"{meta}versions/loader/{gameVersion}/{loader}/profile/json", cancellationToken);
        string id = JsonNode.Parse(profile)?["id"]?.GetValue<string>() ?? throw new InvalidDataException("Fabric profile 缺少 id");
        Directory.CreateDirectory(Path.Combine(path.Versions, id));
        // The profile is saved unchanged as the version JSON before the launcher install step.
        await File.WriteAllTextAsync(path.GetVersionJsonPath(id), profile, cancellationToken);

        progress?.Report("正在下载 Fabric 依赖库...");
        var launcher = new MinecraftLauncher(MinecraftLauncherParameters.CreateDefault(path, Http));
        await launcher.InstallAsync(id, null, null, cancellationToken);
        return id;
    }
}
