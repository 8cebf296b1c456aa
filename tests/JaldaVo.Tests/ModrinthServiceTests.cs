/*
 * Tests ModrinthService and ModSearchAliases. The search and version tests replace the static
 * ApiBase with a LocalServer URL; they read the sent parameters back from the recorded query
 * strings and map hits and versions from fixed JSON bodies. The version-name and alias tests are
 * string functions with no server.
 */
using System.Text.Json;
using System.Web;
using JaldaVo.Services;

namespace JaldaVo.Tests;

public class ModrinthServiceTests
{
    [Fact]
    public async Task SearchSendsTheFiltersAndMapsTheHits()
    {
        using var server = new LocalServer();
        ModrinthService.ApiBase = server.Url + "v2/";
        server.Add("/v2/search", """
            { "total_hits": 42, "hits": [ { "project_id": "AANobbMI", "title": "Sodium", "description": "fast",
              "icon_url": "https://cdn/icon.png", "categories": [ "optimization", "fabric" ], "downloads": 1234567 } ] }
            """);

        // The version argument is a local version name; only its Minecraft part, 1.20.1, should
        // reach the facets.
        var result = await ModrinthService.SearchAsync("钠 mod", "mod", 30, "downloads", 20, "1.20.1-forge-47.2.0", "fabric");
        // With an empty version and loader, only the project-type facet is sent.
        var relaxed = await ModrinthService.SearchAsync("", "shader", 0, "relevance", 30, "", "");

        var item = Assert.Single(result.Items);
        Assert.Equal(42, result.TotalHits);
        // Categories are joined with ", " and downloads are formatted with N0 in the current
        // culture.
        Assert.Equal(("AANobbMI", "Sodium", "fast", "https://cdn/icon.png", "optimization, fabric", 1234567L.ToString("N0")),
            (item.Id, item.Title, item.Description, item.IconUrl, item.Tags, item.Downloads));
        // Requests arrive in call order, so sent[0] is the first search and sent[1] the second.
        var sent = server.Requests.Select(r => HttpUtility.ParseQueryString(r.Query)).ToList();
        Assert.Equal(("钠 mod", "downloads", "30", "20"), (sent[0]["query"], sent[0]["index"], sent[0]["offset"], sent[0]["limit"]));
        Assert.Equal([["project_type:mod"], ["versions:1.20.1"], ["categories:fabric"]],
            JsonSerializer.Deserialize<string[][]>(sent[0]["facets"]!));
        Assert.Equal([["project_type:shader"]], JsonSerializer.Deserialize<string[][]>(sent[1]["facets"]!));
    }

    [Fact]
    public void GameVersionFilterIsTheMinecraftVersionInsideALocalVersionName()
    {
        // The Minecraft version is taken from the tail of a loader-style name.
        Assert.Equal("1.20.1", ModrinthService.MinecraftVersionOf("fabric-loader-0.14.22-1.20.1"));
        Assert.Equal("1.21", ModrinthService.MinecraftVersionOf("1.21"));
        // NeoForge 21.1.77 maps to 1.21.1 by the same numbering the loader list uses.
        Assert.Equal("1.21.1", ModrinthService.MinecraftVersionOf("neoforge-21.1.77"));
        Assert.Equal("24w14a", ModrinthService.MinecraftVersionOf("24w14a"));
        // A name with no recognisable version gives null, which leaves the filter off.
        Assert.Null(ModrinthService.MinecraftVersionOf("我的整合包"));
    }

    [Fact]
    public async Task VersionsTakeThePrimaryFileAndJoinVersionsAndLoaders()
    {
        using var server = new LocalServer();
        ModrinthService.ApiBase = server.Url + "v2/";
        server.Add("/v2/project/AANobbMI/version", """
            [ { "game_versions": [ "1.20.1", "1.20.2" ], "loaders": [ "fabric", "quilt" ],
                "files": [ { "filename": "sources.jar", "url": "https://cdn/s.jar", "primary": false },
                           { "filename": "sodium.jar", "url": "https://cdn/sodium.jar", "primary": true } ] },
              { "game_versions": [ "1.19" ], "loaders": [ "forge" ], "files": [] } ]
            """);

        // The second version has no files, so it is dropped and exactly one result remains.
        var file = Assert.Single(await ModrinthService.GetVersionsAsync("AANobbMI"));

        // The primary file wins over the first one listed, and versions and loaders are joined
        // with ", ".
        Assert.Equal(("sodium.jar", "https://cdn/sodium.jar", "1.20.1, 1.20.2", "fabric, quilt"),
            (file.FileName, file.DownloadUrl, file.GameVersion, file.LoaderName));
    }

    [Fact]
    public void AliasesTurnChineseModNamesIntoEnglish()
    {
        // Surrounding spaces are trimmed before the alias lookup.
        Assert.Equal("create", ModSearchAliases.BuildQuery(" 机械动力 "));
        // Text with no alias passes through unchanged.
        Assert.Equal("sodium extra", ModSearchAliases.BuildQuery("sodium extra"));
    }
}
