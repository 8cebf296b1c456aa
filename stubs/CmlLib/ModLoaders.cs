// Stand-in for CmlLib.Core's Fabric and Quilt installers (not served by any registry here):
// the newest loader's profile json from the loader's meta server, then its libraries.
using System.Text.Json.Nodes;
using CmlLib.Core.Version;

namespace CmlLib.Core.ModLoaders
{
    public abstract class LoaderProfileInstaller(HttpClient http, string metaServer)
    {
        /// <summary>Writes versions/&lt;id&gt;/&lt;id&gt;.json for the newest (stable) loader of a Minecraft version; returns the id.</summary>
        public async Task<string> Install(string gameVersion, MinecraftPath path)
        {
            var loaders = JsonNode.Parse(await http.GetStringAsync($"{metaServer}versions/loader/{gameVersion}")) as JsonArray ?? [];
            var pick = loaders.FirstOrDefault(l => l?["loader"]?["stable"]?.GetValue<bool>() ?? true) ?? loaders.FirstOrDefault()
                ?? throw new InvalidOperationException($"No loader is published for {gameVersion}");
            string loader = VersionJson.Str(pick["loader"]?["version"]) ?? throw new InvalidDataException("loader entry without version");
            string profile = await http.GetStringAsync($"{metaServer}versions/loader/{gameVersion}/{loader}/profile/json");
            string id = VersionJson.Str(JsonNode.Parse(profile)?["id"]) ?? throw new InvalidDataException("profile without id");
            Directory.CreateDirectory(Path.Combine(path.Versions, id));
            await File.WriteAllTextAsync(path.GetVersionJsonPath(id), profile);
            await new MinecraftLauncher(MinecraftLauncherParameters.CreateDefault(path, http)).InstallAsync(id, null, null, CancellationToken.None);
            return id;
        }
    }
}

namespace CmlLib.Core.ModLoaders.FabricMC
{
    public class FabricInstaller(HttpClient http) : LoaderProfileInstaller(http, "https://meta.fabricmc.net/v2/");
}

namespace CmlLib.Core.ModLoaders.QuiltMC
{
    public class QuiltInstaller(HttpClient http) : LoaderProfileInstaller(http, "https://meta.quiltmc.org/v3/");
}
