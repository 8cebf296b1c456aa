// Stand-in for CmlLib.Core's file extractors and installer (not served by any registry here):
// the files a version needs, and their download, in parallel, skipping those already in place.
using System.Text.Json.Nodes;
using CmlLib.Core.Installers;
using CmlLib.Core.Version;

namespace CmlLib.Core.Installers
{
    /// <summary>A file an install needs: where it goes and where it comes from (size 0 when unknown).</summary>
    public record GameFile(string Name, string Path, string? Url, long Size);

    public class InstallerProgressChangedEventArgs(string name, int progressedTasks, int totalTasks) : EventArgs
    {
        public string Name { get; } = name;
        public int ProgressedTasks { get; } = progressedTasks;
        public int TotalTasks { get; } = totalTasks;
    }

    /// <summary>Downloads the files in parallel; the stand-in checks sizes itself, so checkers and capacity go unused.</summary>
    public class ParallelGameInstaller
    {
        private readonly int _downloaders;
        private readonly HttpClient _http;

        public ParallelGameInstaller(int checkers, int downloaders, int capacity, HttpClient http)
            => (_downloaders, _http) = (downloaders, http);

        public async Task InstallAsync(IEnumerable<GameFile> files, IProgress<InstallerProgressChangedEventArgs>? fileProgress,
            IProgress<ByteProgress>? byteProgress, CancellationToken ct)
        {
            var todo = files.DistinctBy(f => f.Path).Where(f => !File.Exists(f.Path) || (f.Size > 0 && new FileInfo(f.Path).Length != f.Size)).ToList();
            long total = todo.Sum(f => f.Size), bytes = 0;
            int done = 0;
            if (todo.Count > 0) fileProgress?.Report(new InstallerProgressChangedEventArgs("", 0, todo.Count));
            var options = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, _downloaders), CancellationToken = ct };
            await Parallel.ForEachAsync(todo, options, async (file, token) =>
            {
                if (string.IsNullOrEmpty(file.Url)) throw new InvalidOperationException($"{file.Name} has no download address");
                Directory.CreateDirectory(Path.GetDirectoryName(file.Path)!);
                string part = file.Path + ".part";
                using (var response = await _http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    await using var output = File.Create(part);
                    await response.Content.CopyToAsync(output, token);
                }
                File.Move(part, file.Path, overwrite: true);
                long b = Interlocked.Add(ref bytes, new FileInfo(file.Path).Length);
                fileProgress?.Report(new InstallerProgressChangedEventArgs(file.Name, Interlocked.Increment(ref done), todo.Count));
                byteProgress?.Report(new ByteProgress(total, b));
            });
        }
    }
}

namespace CmlLib.Core.FileExtractors
{
    public interface IFileExtractor
    {
        Task<IEnumerable<GameFile>> ExtractAsync(MinecraftPath path, VersionJson version, HttpClient http, CancellationToken ct);
    }

    public class LibraryFileExtractor : IFileExtractor
    {
        public const string DefaultServer = "https://libraries.minecraft.net/";

        /// <summary>Where files of Mojang's library server are fetched from (a mirror swaps it).</summary>
        public string LibraryServer { get; set; } = DefaultServer;

        public Task<IEnumerable<GameFile>> ExtractAsync(MinecraftPath path, VersionJson version, HttpClient http, CancellationToken ct)
            => Task.FromResult(version.LibraryFiles().Select(l => new GameFile(System.IO.Path.GetFileName(l.Path),
                System.IO.Path.Combine(path.Library, l.Path),
                l.Url != null && l.Url.StartsWith(DefaultServer) ? LibraryServer + l.Url[DefaultServer.Length..] : l.Url,
                l.Size)));
    }

    public class AssetFileExtractor : IFileExtractor
    {
        /// <summary>Mojang's asset server; settable so a run or a test can point it at another server.</summary>
        public static string DefaultServer { get; set; } = "https://resources.download.minecraft.net/";

        public string AssetServer { get; set; } = DefaultServer;

        /// <summary>Fetches the asset index when it is missing, then lists its objects.</summary>
        public async Task<IEnumerable<GameFile>> ExtractAsync(MinecraftPath path, VersionJson version, HttpClient http, CancellationToken ct)
        {
            if (version.AssetIndex is not { } index || VersionJson.Str(index["id"]) is not { } id) return [];
            string indexPath = path.GetIndexFilePath(id);
            long size = VersionJson.Long(index["size"]);
            if (!File.Exists(indexPath) || (size > 0 && new FileInfo(indexPath).Length != size))
            {
                string url = VersionJson.Str(index["url"]) ?? throw new InvalidOperationException($"asset index {id} has no url");
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(indexPath)!);
                await File.WriteAllBytesAsync(indexPath, await http.GetByteArrayAsync(url, ct), ct);
            }
            var objects = JsonNode.Parse(await File.ReadAllTextAsync(indexPath, ct))?["objects"] as JsonObject ?? [];
            return objects.Where(o => VersionJson.Str(o.Value?["hash"])?.Length > 2).Select(o =>
            {
                string hash = VersionJson.Str(o.Value!["hash"])!, sub = hash[..2] + "/" + hash;
                return new GameFile(o.Key, System.IO.Path.Combine(path.Assets, "objects", hash[..2], hash),
                    AssetServer.TrimEnd('/') + "/" + sub, VersionJson.Long(o.Value["size"]));
            }).ToList();
        }
    }
}
