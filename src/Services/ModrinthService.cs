/*
 * Wraps the Modrinth v2 HTTP API through one shared client with a fixed User-Agent. SearchAsync
 * builds facet filters, queries the search endpoint and maps each hit to a ProjectItem.
 * GetVersionsAsync lists a project's versions with one file each. MinecraftVersionOf extracts the
 * game version from a local version name for the filter, and Text turns missing or non-string JSON
 * into an empty string.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using JaldaVo.Models;

namespace JaldaVo.Services;

/// <summary>Modrinth 搜索结果。</summary>
public class ModrinthSearchResult
{
    public List<ProjectItem> Items { get; set; } = new();
    public int TotalHits { get; set; }
}

/// <summary>Modrinth API：搜索项目与列出项目文件。</summary>
public static class ModrinthService
{
    internal static string ApiBase = "https://api.modrinth.com/v2/";
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SGCL-Launcher/1.0 (JaldaVo)");
        return client;
    }

    /// <summary>gameVersion 为本地版本名，取其中的 Minecraft 版本作筛选；空筛选不发送。</summary>
    public static async Task<ModrinthSearchResult> SearchAsync(string query, string projectType, int offset, string sort,
        int limit, string gameVersion, string loader)
    {
        // Each facet is its own inner array; e.g. type mod, version 1.20.1-forge-47.2.0 and loader
        // forge serialize to [["project_type:mod"],["versions:1.20.1"],["categories:forge"]].
        var facets = new List<string[]> { new[] { "project_type:" + projectType } };
        if (MinecraftVersionOf(gameVersion) is { } mc) facets.Add(new[] { "versions:" + mc });
        if (!string.IsNullOrEmpty(loader)) facets.Add(new[] { "categories:" + loader });
        // The query, facets JSON and sort are URL-escaped; an empty sort falls back to relevance.
        string url = $"{ApiBase}search?query={Uri.EscapeDataString(query)}&facets={Uri.EscapeDataString(JsonSerializer.Serialize(facets))}"
                     + $"&index={Uri.EscapeDataString(string.IsNullOrEmpty(sort) ? "relevance" : sort)}&offset={offset}&limit={limit}";
        // No cancellation token is passed, so a call runs until it completes or hits the 30-second
        // timeout.
        var root = JsonNode.Parse(await Http.GetStringAsync(url));
        // Missing counts become 0, and downloads are formatted with group separators in the
        // current culture, e.g. 1234567 as 1,234,567 in English cultures.
        return new ModrinthSearchResult
        {
            TotalHits = root?["total_hits"]?.GetValue<int>() ?? 0,
            Items = (root?["hits"] as JsonArray ?? []).OfType<JsonObject>().Select(h => new ProjectItem
            {
                Id = Text(h["project_id"]),
                Title = Text(h["title"]),
                Description = Text(h["description"]),
                IconUrl = Text(h["icon_url"]),
                Tags = string.Join(", ", (h["categories"] as JsonArray ?? []).Select(Text)),
                Downloads = (h["downloads"]?.GetValue<long>() ?? 0).ToString("N0"),
            }).ToList(),
        };
    }

    /// <summary>项目的全部版本文件（取主文件），支持的游戏版本与加载器以 ", " 连接。</summary>
    public static async Task<List<ModFileItemDetail>> GetVersionsAsync(string projectId)
    {
        var versions = JsonNode.Parse(await Http.GetStringAsync($"{ApiBase}project/{Uri.EscapeDataString(projectId)}/version")) as JsonArray ?? [];
        var result = new List<ModFileItemDetail>();
        foreach (var v in versions.OfType<JsonObject>())
        {
            var files = (v["files"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            // Takes the file flagged primary, else the first file; versions with no files are
            // skipped.
            var file = files.FirstOrDefault(f => f["primary"]?.GetValue<bool>() == true) ?? files.FirstOrDefault();
            if (file == null) continue;
            result.Add(new ModFileItemDetail
            {
                FileName = Text(file["filename"]),
                DownloadUrl = Text(file["url"]),
                GameVersion = string.Join(", ", (v["game_versions"] as JsonArray ?? []).Select(Text)),
                LoaderName = string.Join(", ", (v["loaders"] as JsonArray ?? []).Select(Text)),
            });
        }
        return result;
    }

    /// <summary>本地版本名中的 Minecraft 版本（如 1.20.1-forge-47.2.0 → 1.20.1，neoforge-21.1.77 → 1.21.1）；没有时为 null。</summary>
    internal static string? MinecraftVersionOf(string versionName)
    {
        if (string.IsNullOrWhiteSpace(versionName)) return null;
        // The lookarounds stop a match inside longer numbers: 1.20.1-forge-47.2.0 gives 1.20.1 and
        // not part of 47.2.0, while 23w45a matches the snapshot form.
        var m = Regex.Match(versionName, @"(?<![\d.])1\.\d+(?:\.\d+)?(?![\d.])|\d{2}w\d{2}[a-z]");
        if (m.Success) return m.Value;
        // For neoforge-21.1.77 the first pattern fails, since every 1 there sits next to a digit
        // or dot, so 21.1 goes to LoaderService.MinecraftVersionOfNeoForge.
        m = Regex.Match(versionName, @"neoforge-(\d+\.\d+)", RegexOptions.IgnoreCase);
        return m.Success ? LoaderService.MinecraftVersionOfNeoForge(m.Groups[1].Value) : null;
    }

    private static string Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : string.Empty;
}
