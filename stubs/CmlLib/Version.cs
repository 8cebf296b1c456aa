// Stand-in for CmlLib.Core's version model and loader (not served by any registry here):
// a version json with its inheritsFrom parent, its rules, libraries and arguments, and the manifest.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CmlLib.Core.Version;
using CmlLib.Core.VersionMetadata;

namespace CmlLib.Core.Version
{
    /// <summary>A library file as a version names it: its path below libraries/ and where it is fetched.</summary>
    public record LibraryFile(string Path, string? Url, long Size, bool IsNative);

    /// <summary>A version json and the chain of parents it inherits from.</summary>
    public sealed class VersionJson(JsonObject root, VersionJson? parent)
    {
        public JsonObject Root { get; } = root;
        public VersionJson? Parent { get; } = parent;
        public string Id => Str(Root["id"]) ?? "";

        /// <summary>A string property, the child's first, else the parent's.</summary>
        public string? Get(string key) => Str(Root[key]) ?? Parent?.Get(key);

        /// <summary>The version whose jar is launched: its own "jar", else its parent's, else itself.</summary>
        public string JarId => Str(Root["jar"]) ?? Parent?.JarId ?? Id;

        public JsonObject? AssetIndex => Root["assetIndex"] as JsonObject ?? Parent?.AssetIndex;

        /// <summary>The child's libraries, then the parent's that the child does not replace.</summary>
        public IEnumerable<JsonObject> Libraries()
        {
            var own = (Root["libraries"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            var names = own.Select(Key).ToHashSet();
            return own.Concat(Parent?.Libraries().Where(l => !names.Contains(Key(l))) ?? []);

            static string Key(JsonObject lib)
            {
                var parts = (Str(lib["name"]) ?? "").Split(':');
                return parts.Length >= 3 ? string.Join(':', parts.Where((_, i) => i != 2)) : Str(lib["name"]) ?? "";
            }
        }

        /// <summary>Every library file this OS needs: artifacts, maven entries and native classifiers.</summary>
        public IEnumerable<LibraryFile> LibraryFiles()
        {
            foreach (var lib in Libraries().Where(l => RulesAllow(l["rules"])))
            {
                var downloads = lib["downloads"] as JsonObject;
                if (downloads?["artifact"] is JsonObject art && Str(art["path"]) is { } p)
                    yield return new LibraryFile(p, Str(art["url"]), Long(art["size"]), false);
                else if (downloads == null && Str(lib["name"]) is { } name)
                {
                    string mavenPath = MavenPath(name);
                    yield return new LibraryFile(mavenPath, (Str(lib["url"]) ?? FileExtractors.LibraryFileExtractor.DefaultServer) + mavenPath, 0, false);
                }
                if (Str(lib["natives"]?[OsName]) is { } classifier
                    && downloads?["classifiers"]?[classifier.Replace("${arch}", Environment.Is64BitProcess ? "64" : "32")] is JsonObject native
                    && Str(native["path"]) is { } np)
                    yield return new LibraryFile(np, Str(native["url"]), Long(native["size"]), true);
            }
        }

        /// <summary>The parent's then the child's "arguments" of a kind, with rules applied.</summary>
        public IEnumerable<string> Arguments(string kind, IReadOnlyDictionary<string, bool> features)
        {
            var own = (Root["arguments"]?[kind] as JsonArray ?? []).Where(a => a != null).Select(a => a!);
            foreach (var arg in (Parent?.Arguments(kind, features) ?? []).Concat(Expand(own, features)))
                yield return arg;
        }

        private static IEnumerable<string> Expand(IEnumerable<JsonNode> args, IReadOnlyDictionary<string, bool> features)
        {
            foreach (var arg in args)
            {
                if (Str(arg) is { } s) yield return s;
                else if (arg is JsonObject o && RulesAllow(o["rules"], features))
                {
                    if (Str(o["value"]) is { } v) yield return v;
                    else foreach (var item in o["value"] as JsonArray ?? []) if (Str(item) is { } i) yield return i;
                }
            }
        }

        public static string OsName => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "osx" : "linux";

        /// <summary>Mojang's rules: none allow; else the last rule whose os and features match decides.</summary>
        public static bool RulesAllow(JsonNode? rules, IReadOnlyDictionary<string, bool>? features = null)
        {
            if (rules is not JsonArray list) return true;
            bool allow = false;
            foreach (var rule in list.OfType<JsonObject>())
            {
                var os = rule["os"] as JsonObject;
                bool matches = (Str(os?["name"]) is not { } name || name == OsName)
                    && (Str(os?["arch"]) is not { } arch || (arch == "x86") == !Environment.Is64BitProcess)
                    && (Str(os?["version"]) is not { } ver || Regex.IsMatch(Environment.OSVersion.Version.ToString(), ver))
                    && (rule["features"] as JsonObject ?? []).All(f =>
                        (features?.GetValueOrDefault(f.Key) ?? false) == (f.Value?.GetValue<bool>() ?? false));
                if (matches) allow = Str(rule["action"]) != "disallow";
            }
            return allow;
        }

        /// <summary>group:artifact:version[:classifier][@ext] as a path below libraries/.</summary>
        public static string MavenPath(string name)
        {
            var ext = "jar";
            int at = name.IndexOf('@');
            if (at >= 0) (name, ext) = (name[..at], name[(at + 1)..]);
            var p = name.Split(':');
            var file = p[1] + "-" + p[2] + (p.Length > 3 ? "-" + p[3] : "") + "." + ext;
            return string.Join('/', p[0].Replace('.', '/'), p[1], p[2], file);
        }

        public static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        public static long Long(JsonNode? node) => node is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;
    }
}

namespace CmlLib.Core.VersionMetadata
{
    public interface IVersionMetadata
    {
        string Name { get; }
        string Type { get; }
    }

    /// <summary>An entry of the version manifest.</summary>
    public record MojangVersionMetadata(string Name, string Type, string Url) : IVersionMetadata;
}

namespace CmlLib.Core.VersionLoader
{
    /// <summary>Reads the version manifest and a version's json (local file first, else the manifest's url).</summary>
    public class MojangJsonVersionLoaderV2(MinecraftPath path, HttpClient http, string? manifestUrl = null)
    {
        /// <summary>Mojang's manifest; settable so a run or a test can point it at another server.</summary>
        public static string DefaultManifestUrl { get; set; } = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json";

        private readonly string _manifestUrl = manifestUrl ?? DefaultManifestUrl;

        public async Task<IReadOnlyList<IVersionMetadata>> GetVersionMetadatasAsync(CancellationToken ct = default)
        {
            var manifest = JsonNode.Parse(await http.GetStringAsync(_manifestUrl, ct));
            return (manifest?["versions"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(v => new MojangVersionMetadata(VersionJson.Str(v["id"]) ?? "", VersionJson.Str(v["type"]) ?? "", VersionJson.Str(v["url"]) ?? ""))
                .ToList();
        }

        public async Task<VersionJson> GetVersionAsync(string id, CancellationToken ct, int depth = 0)
        {
            string file = path.GetVersionJsonPath(id);
            if (!File.Exists(file))
            {
                var entry = (await GetVersionMetadatasAsync(ct)).OfType<MojangVersionMetadata>().FirstOrDefault(m => m.Name == id)
                    ?? throw new KeyNotFoundException($"Version {id} is neither installed nor in the manifest");
                string json = await http.GetStringAsync(entry.Url, ct);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                await File.WriteAllTextAsync(file, json, ct);
            }
            var root = JsonNode.Parse(await File.ReadAllTextAsync(file, ct)) as JsonObject
                ?? throw new InvalidDataException($"{file} is not a version json");
            var parentId = VersionJson.Str(root["inheritsFrom"]);
            var parent = parentId == null || depth > 8 ? null : await GetVersionAsync(parentId, ct, depth + 1);
            return new VersionJson(root, parent);
        }
    }
}
