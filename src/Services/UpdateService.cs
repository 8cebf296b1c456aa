/*
 * Finds an update manifest (version.json) from a configured URL, file or folder plus local
 * fallbacks, parses it into UpdateInfo, compares versions and fetches the installer. CheckAsync
 * walks ResolveCandidates in order, reading each source through ReadTextAsync and Parse, and the
 * first one that yields a version wins. IsNewer then decides whether that version beats the
 * running one. DownloadInstallerAsync copies or streams the installer named in the result into the
 * temp folder. One shared HttpClient serves both manifest and installer requests.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace JaldaVo.Services;

/// <summary>本地或网络更新源服务</summary>
public static class UpdateService
{
    /// <summary>
    /// One client is used for every manifest and installer request, with a fixed user agent and a
    /// 30-minute timeout.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SGCL-Update/1.0");
        return client;
    }

    /// <summary>解析本地或网络候选地址</summary>
    public static IEnumerable<string> ResolveCandidates(string configured)
    {
        // Duplicates are dropped by trimmed, case-insensitive text, and the first position is
        // kept, so a path that turns up again later keeps its earlier priority.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        void Add(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            var item = path.Trim();
            if (seen.Add(item))
            {
                result.Add(item);
            }
        }

        if (!string.IsNullOrWhiteSpace(configured))
        {
            var item = configured.Trim();
            // Anything not ending in .json and not starting with "http" is taken as a folder, so
            // "D:\site" becomes "D:\site\version.json"; a value starting with "http" is used
            // exactly as given.
            if (!item.EndsWith(".json", StringComparison.OrdinalIgnoreCase) &&
                !item.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                item = Path.Combine(item, "version.json");
            }

            Add(item);
        }

        // Fallbacks come after the configured source: version.json beside the executable, then one
        // folder up, then any found by FindLocalSites.
        var baseDir = AppContext.BaseDirectory;
        Add(Path.Combine(baseDir, "version.json"));
        Add(Path.Combine(baseDir, "..", "version.json"));
        foreach (var site in FindLocalSites())
        {
            Add(Path.Combine(site, "version.json"));
        }

        return result;
    }

    /// <summary>
    /// Lazily yields folders that hold a version.json, checking at most the first 40 subfolders of
    /// each existing root; in each subfolder the sgcl-site child is tested before the subfolder
    /// itself.
    /// </summary>
    private static IEnumerable<string> FindLocalSites()
    {
        var roots = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Trae-CN"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Trae-CN"),
            Path.GetPathRoot(Environment.CurrentDirectory) ?? "C:\\",
        };
        foreach (var root in roots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            IEnumerable<string> dirs;
            // A root that throws when enumeration starts, for example because access is denied, is
            // skipped rather than ending the search.
            try { dirs = root.Equals(Path.GetPathRoot(root), StringComparison.OrdinalIgnoreCase) ? [] : Directory.EnumerateDirectories(root); }
            catch { continue; }
            foreach (var dir in dirs.Take(40))
            {
                var site = Path.Combine(dir, "sgcl-site");
                if (File.Exists(Path.Combine(site, "version.json")))
                {
                    yield return site;
                }
                if (File.Exists(Path.Combine(dir, "version.json")))
                {
                    yield return dir;
                }
            }
        }
    }

    /// <summary>检查本地或网络更新源中的版本文件。</summary>
    public static async Task<(UpdateInfo? Info, string? Error)> CheckAsync(string configured, CancellationToken ct = default)
    {
        // Each failure overwrites this, so when no candidate succeeds only the last error is
        // returned; JSON syntax errors thrown by Parse are recorded here too.
        string? lastError = null;
        foreach (var source in ResolveCandidates(configured))
        {
            // The catch filter lets exceptions through once ct is cancelled, so cancellation ends
            // the whole check instead of moving on to the next candidate.
            try
            {
                string json = await ReadTextAsync(source, ct);
                var info = Parse(json, source);
                if (info != null)
                {
                    return (info, null);
                }
                lastError = "version.json 格式不正确";
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                lastError = ex.Message;
            }
        }
        return (null, lastError ?? "未找到可用的更新源，请检查更新源地址");
    }

    private static async Task<string> ReadTextAsync(string source, CancellationToken ct)
    {
        if (IsHttp(source))
        {
            return await Http.GetStringAsync(source, ct);
        }

        if (!File.Exists(source))
        {
            throw new FileNotFoundException("未找到 version.json", source);
        }
        return await File.ReadAllTextAsync(source, ct);
    }

    /// <summary>
    /// Returns null, which CheckAsync reports as a format error, when the root is not an object or
    /// has no non-blank string "version"; invalid JSON throws instead.
    /// </summary>
    private static UpdateInfo? Parse(string json, string source)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var version = GetString(root, "version");
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }

        // The installer location is the first non-blank string among "installer", "installerUrl"
        // and "url"; if all are blank it stays empty and DownloadInstallerAsync rejects it.
        var installer = GetString(root, "installer");
        if (string.IsNullOrWhiteSpace(installer))
        {
            installer = GetString(root, "installerUrl");
        }

        if (string.IsNullOrWhiteSpace(installer))
        {
            installer = GetString(root, "url");
        }

        // A numeric "size" must fit in a whole long or GetInt64 throws and the candidate fails; an
        // absent or non-numeric size becomes 0, which turns off the length check after download.
        long size = root.TryGetProperty("size", out var sizeEl) && sizeEl.ValueKind == JsonValueKind.Number
            ? sizeEl.GetInt64()
            : 0;
        return new UpdateInfo
        {
            Version = version.Trim(),
            InstallerUrl = ResolveInstaller(source, installer),
            Size = size,
            Notes = GetString(root, "notes"),
            SourcePath = source,
        };
    }

    /// <summary>
    /// Missing properties and non-string values both read as empty text, so callers only have to
    /// test for blank.
    /// </summary>
    private static string GetString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.String)
        {
            return "";
        }
        return el.GetString() ?? "";
    }

    /// <summary>
    /// Absolute URLs and rooted paths pass through unchanged; a relative name is resolved against
    /// the manifest's own location, so installer setup.exe next to a manifest URL ending in
    /// /app/version.json becomes that URL ending in /app/setup.exe.
    /// </summary>
    private static string ResolveInstaller(string source, string installer)
    {
        if (string.IsNullOrWhiteSpace(installer))
        {
            return "";
        }

        if (IsHttp(installer) || Path.IsPathRooted(installer))
        {
            return installer;
        }

        if (IsHttp(source))
        {
            return new Uri(new Uri(source), installer).ToString();
        }

        return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source) ?? AppContext.BaseDirectory, installer));
    }

    /// <summary>
    /// Requires the full scheme with "://", which is stricter than the bare "http" prefix test in
    /// ResolveCandidates.
    /// </summary>
    private static bool IsHttp(string value) =>
        value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        value.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>数字版本比较，忽略 1.0 和 1.0.0 的位数差异。</summary>
    public static bool IsNewer(string latest, string current)
    {
        // If either string fails to parse, no update is reported.
        if (!TryParseVersion(latest, out var l) || !TryParseVersion(current, out var c))
        {
            return false;
        }
        // The comparison is numeric for each component, so "1.10" beats "1.9", while "1.0" equals
        // "1.0.0" and is not newer.
        return l > c;
    }

    /// <summary>
    /// A leading v or V is stripped, each of up to four dot-separated parts must be a non-negative
    /// integer, and missing parts count as 0, so "v2.1" becomes 2.1.0.0. A part such as "3-beta",
    /// or the empty part in "1..2", fails the parse, and parts after the fourth are not examined.
    /// </summary>
    private static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var parts = text.Trim().TrimStart('v', 'V').Split('.');
        var values = new int[4];
        for (int i = 0; i < 4; i++)
        {
            if (i < parts.Length && int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) && value >= 0)
            {
                values[i] = value;
            }
            else if (i < parts.Length)
            {
                return false;
            }
        }

        version = new Version(values[0], values[1], values[2], values[3]);
        return parts.Length > 0;
    }

    /// <summary>下载安装器到临时目录。</summary>
    public static async Task<string> DownloadInstallerAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(info.InstallerUrl))
        {
            throw new InvalidOperationException("版本信息中没有安装包地址");
        }

        // The file name embeds the manifest version, and any file already at that path is deleted
        // first so a leftover installer is not reused.
        var target = Path.Combine(Path.GetTempPath(), "SGCL-Setup-" + info.Version + ".exe");
        if (File.Exists(target))
        {
            File.Delete(target);
        }

        // A non-HTTP location is treated as a local file and copied, with a single report of 100.
        if (!IsHttp(info.InstallerUrl))
        {
            if (!File.Exists(info.InstallerUrl))
            {
                throw new FileNotFoundException("未找到安装包", info.InstallerUrl);
            }
            File.Copy(info.InstallerUrl, target, true);
            progress?.Report(100);
            return target;
        }

        // ResponseHeadersRead lets the body be streamed to disk in chunks with progress instead of
        // being buffered whole; a non-success status throws.
        using var response = await Http.GetAsync(info.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // Content-Length is preferred, with the manifest size as a fallback; if neither is
        // positive, no intermediate progress is reported, only the final 100.
        long total = response.Content.Headers.ContentLength ?? info.Size;
        using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var dest = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
        var buffer = new byte[81920];
        long done = 0;
        double lastReported = -1;
        int read;
        while ((read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
        {
            await dest.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            if (total > 0)
            {
                var percent = done * 100.0 / total;
                // Progress is reported only after it advances at least one point. With a
                // 100,000,000-byte total, each full 81,920-byte chunk adds about 0.08 points, so
                // roughly every thirteenth full chunk is reported.
                if (percent - lastReported >= 1.0)
                {
                    progress?.Report(percent);
                    lastReported = percent;
                }
            }
        }
        await dest.FlushAsync(ct);
        progress?.Report(100);
        // A positive manifest size must match the downloaded length exactly, and a mismatch throws
        // because the download is taken as incomplete.
        if (info.Size > 0 && new FileInfo(target).Length != info.Size)
        {
            throw new IOException("安装包大小与版本信息不一致，可能下载不完整");
        }
        return target;
    }
}
