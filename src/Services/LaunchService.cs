/*
 * Wraps the CmlLib launcher for installing, checking and starting game versions, and for Microsoft
 * sign-in. Configure sets the game path, download source and thread count, then rebuilds one
 * shared launcher. Public methods lazily build that launcher through EnsureLauncher. When the
 * official source fails, ActivateMirrorFallback sets a session flag and rebuilds the launcher so
 * later calls use BMCLAPI. InstallVersionToAsync instead builds a throwaway launcher for each
 * attempt against a caller-chosen directory. The login half caches one JELoginHandler tied to the
 * account store file, and turns login exception trees into readable text.
 */
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Auth.Microsoft;
using CmlLib.Core.FileExtractors;
using CmlLib.Core.Installers;
using CmlLib.Core.ModLoaders.FabricMC;
using CmlLib.Core.ModLoaders.QuiltMC;
using CmlLib.Core.ProcessBuilder;
using CmlLib.Core.VersionLoader;
using CmlLib.Core.VersionMetadata;
using Microsoft.Win32;
using XboxAuthNet.OAuth;

namespace JaldaVo.Services;

/// <summary>启动/安装/微软登录服务封装，集中处理下载源与补全路径。</summary>
public sealed class LaunchService : IDisposable
{
    /// <summary>
    /// One client shared by every launcher, installer and version loader built here; Dispose
    /// releases it.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Stays null until Configure or EnsureLauncher builds it; ActivateMirrorFallback replaces it.
    /// </summary>
    private MinecraftLauncher? _launcher;
    /// <summary>
    /// Built on first use by EnsureMsHandler, and reset to null by ClearMicrosoftAccountAsync so
    /// the next login builds a fresh one.
    /// </summary>
    private JELoginHandler? _msHandler;
    /// <summary>实际用于安装/启动的 .minecraft 路径。</summary>
    public MinecraftPath CurrentPath { get; private set; }

    /// <summary>
    /// Root for local version scans and readiness checks; CurrentPath is rebuilt from it.
    /// </summary>
    private string _gamePath;
    /// <summary>官方源访问失败后置 true（仅本次会话生效，Configure 时重置，不改配置文件）。</summary>
    private bool _mirrorForced;

    /// <summary>下载文件进度事件，转发给调用方。</summary>
    public event EventHandler<InstallerProgressChangedEventArgs>? FileProgressChanged;

    /// <summary>BMCLAPI 兜底被激活时触发（仅首次），供 UI 提示用户。</summary>
    public event EventHandler? MirrorFallbackActivated;

    /// <summary>
    /// Only the exact value "bmclapi" selects the mirror; any other value means the official
    /// source.
    /// </summary>
    private string _downloadSource = "official";
    private int _maxDownloadThreads = 64;

    /// <summary>
    /// Sets only the default path; the launcher itself is built later, on first need.
    /// </summary>
    public LaunchService()
    {
        _http = new HttpClient();
        _gamePath = ConfigService.DefaultGamePath();
        CurrentPath = new MinecraftPath(_gamePath);
    }

    /// <summary>根据配置重建下载源与并行线程数。</summary>
    public void Configure(string gamePath, string downloadSource, int maxDownloadThreads)
    {
        // A blank or whitespace path falls back to the default game directory.
        _gamePath = string.IsNullOrWhiteSpace(gamePath) ? ConfigService.DefaultGamePath() : gamePath;
        _downloadSource = downloadSource;
        // Keeps the thread count in 1–128, so 0 becomes 1 and 500 becomes 128.
        _maxDownloadThreads = Math.Clamp(maxDownloadThreads, 1, 128);
        // A new configuration gets one more chance at the official source before falling back
        // again.
        _mirrorForced = false;
        // Rebuilding applies the new path and source, and replaces any launcher built under the
        // old settings.
        RebuildLauncher();
    }

    /// <summary>当前设置为 BMCLAPI，或已激活兜底时使用镜像源。</summary>
    private bool UseMirror => _downloadSource == "bmclapi" || _mirrorForced;

    /// <summary>
    /// Starts from the library defaults on the shared client, then optionally redirects the version
    /// manifest, library and asset hosts to BMCLAPI. The installer's thread count is clamped again
    /// here because InstallVersionToAsync passes its caller's value straight through.
    /// </summary>
    private MinecraftLauncherParameters CreateParameters(MinecraftPath path, bool useMirror, int maxThreads)
    {
        var param = MinecraftLauncherParameters.CreateDefault(path, _http);
        // Only extractors found by type are redirected; anything else in the list keeps its
        // default server.
        if (useMirror)
        {
            // 版本元数据（version.json）与资源索引走 BMCLAPI
            param.VersionLoader = new MojangJsonVersionLoaderV2(path, _http,
                "https://bmclapi2.bangbang93.com/mc/game/version_manifest_v2.json");
            // 库/资源文件下载走 BMCLAPI
            var extractors = param.FileExtractors;
            // When the defaults carry no extractor list, only the version manifest is redirected.
            if (extractors is not null)
            {
                foreach (var e in extractors)
                {
                    if (e is LibraryFileExtractor lib)
                        lib.LibraryServer = "https://bmclapi2.bangbang93.com/maven/";
                    else if (e is AssetFileExtractor asset)
                        asset.AssetServer = "https://bmclapi2.bangbang93.com/assets/";
                }
            }
        }

        // The thread count is clamped a second time, so a raw 200 from InstallVersionToAsync still
        // becomes 128.
        param.GameInstaller = new ParallelGameInstaller(4,
            Math.Clamp(maxThreads, 1, 128),
            100, _http);
        return param;
    }

    /// <summary>
    /// Builds the launcher that every shared-launcher call uses, and re-subscribes it so progress
    /// keeps reaching FileProgressChanged.
    /// </summary>
    private void RebuildLauncher()
    {
        CurrentPath = new MinecraftPath(_gamePath);
        _launcher = new MinecraftLauncher(CreateParameters(CurrentPath, UseMirror, _maxDownloadThreads));
        // Progress reaches callers only through this subscription, since the progress arguments
        // passed to InstallAsync elsewhere are no-ops.
        _launcher.FileProgressChanged += OnFileProgressChanged;
    }

    /// <summary>
    /// Re-raises with this service as sender, so subscribers never need the launcher instance
    /// itself.
    /// </summary>
    private void OnFileProgressChanged(object? sender, InstallerProgressChangedEventArgs e)
        => FileProgressChanged?.Invoke(this, e);

    /// <summary>
    /// Lets public methods run before Configure; the launcher then uses the constructor's default
    /// path.
    /// </summary>
    private void EnsureLauncher()
    {
        if (_launcher is null) RebuildLauncher();
    }

    /// <summary>已安装的版本：.minecraft\versions 下含 同名.json 的子文件夹。</summary>
    public string[] GetLocalVersions()
    {
        // Reads the configured game path directly, so no launcher needs to exist.
        var versionsDir = Path.Combine(_gamePath, "versions");
        if (!Directory.Exists(versionsDir)) return Array.Empty<string>();
        // A folder named "1.20.1" counts only if it holds "1.20.1.json"; names are sorted without
        // regard to case.
        return Directory.GetDirectories(versionsDir)
            .Where(d => File.Exists(Path.Combine(d, Path.GetFileName(d) + ".json")))
            .Select(Path.GetFileName)
            .Where(n => !string.IsNullOrEmpty(n))
            .Select(n => n!)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>联网获取全部可下载版本（含 release/snapshot/old_beta/old_alpha）。</summary>
    public async Task<IVersionMetadata[]> GetOnlineVersionsAsync()
    {
        // The try block below fetches once, and a retry follows only when the first failure comes
        // from the official source.
        EnsureLauncher();
        try
        {
            // Access failures go to a temp-directory fetch; other failures fall back to the mirror
            // only when it is not already in use, and otherwise propagate.
            return await FetchVersionsAsync(_launcher!);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // 游戏目录无写权限：用临时目录读版本列表即可，不触及游戏目录。
            return await FetchVersionsFromTempAsync(UseMirror);
        }
        catch when (!UseMirror)
        {
            // 官方源访问失败 → 静默切换 BMCLAPI 兜底
            ActivateMirrorFallback();
            // ActivateMirrorFallback has already swapped in a mirror launcher, so the retry must
            // re-read the field rather than reuse the old instance.
            try
            {
                // Any failure other than the access cases below propagates to the caller.
                return await FetchVersionsAsync(_launcher!);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // The mirror is now active, so the temp fetch passes true explicitly.
                return await FetchVersionsFromTempAsync(useMirror: true);
            }
        }
    }

    /// <summary>
    /// Converts the library's version collection into a plain metadata array.
    /// </summary>
    private static async Task<IVersionMetadata[]> FetchVersionsAsync(MinecraftLauncher launcher)
        => (await launcher.GetAllVersionsAsync()).Cast<IVersionMetadata>().ToArray();

    /// <summary>
    /// Lists versions with a launcher rooted in the system temp folder, leaving the game directory
    /// untouched; this launcher is not subscribed to progress.
    /// </summary>
    private async Task<IVersionMetadata[]> FetchVersionsFromTempAsync(bool useMirror)
    {
        // The folder is created if it is missing, and reused on later calls.
        var tempDir = Path.Combine(Path.GetTempPath(), "SGCL_version_cache");
        Directory.CreateDirectory(tempDir);
        var launcher = new MinecraftLauncher(
            CreateParameters(new MinecraftPath(tempDir), useMirror, _maxDownloadThreads));
        return await FetchVersionsAsync(launcher);
    }

    /// <summary>仅安装原版到游戏目录（官方源失败时回落 BMCLAPI）；不安装加载器。</summary>
    public async Task DownloadVersionAsync(string version)
    {
        // Installs into the shared launcher's CurrentPath, not into a caller-given directory.
        EnsureLauncher();
        // The no-op Progress objects only fill the overload; callers see progress through
        // FileProgressChanged.
        var fileProgress = new Progress<InstallerProgressChangedEventArgs>(_ => { });
        var byteProgress = new Progress<ByteProgress>(_ => { });
        try
        {
            // A failure on the mirror, whether chosen in settings or forced, propagates without a
            // retry.
            await _launcher!.InstallAsync(version, fileProgress, byteProgress, CancellationToken.None);
        }
        catch when (!UseMirror)
        {
            // Must run before the retry, because it replaces _launcher with a mirror-configured
            // instance.
            ActivateMirrorFallback();
            await _launcher!.InstallAsync(version, fileProgress, byteProgress, CancellationToken.None);
        }
    }

    /// <summary>激活镜像兜底（设置为官方但直连失败时，切换为 BMCLAPI）。</summary>
    private void ActivateMirrorFallback()
    {
        // The flag keeps the rebuild and the UI event to once per configuration; Configure clears
        // it.
        if (_mirrorForced) return;
        _mirrorForced = true;
        // Rebuilding installs the mirror into the shared launcher that later calls read.
        RebuildLauncher();
        MirrorFallbackActivated?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 安装指定原版并（可选）安装加载器到目标目录，返回可被 InstallAndBuildProcessAsync 启动的
    /// 版本名（原版版本名，或加载器产生的版本名）。
    /// 下载源由参数 downloadSource 指定，官方源失败时回退 BMCLAPI 重试一次。
    /// progress 上报文件进度；loaderProgress 上报安装的文本阶段。
    /// </summary>
    public async Task<string> InstallVersionToAsync(string version, string targetDir, string downloadSource, int maxThreads, string loader, string? loaderVersion = null, string? javaPath = null, IProgress<InstallerProgressChangedEventArgs>? progress = null, IProgress<string>? loaderProgress = null, CancellationToken cancellationToken = default)
    {
        // Rejects a blank target before any directory is created.
        if (string.IsNullOrWhiteSpace(targetDir))
            throw new ArgumentException("安装目录不能为空", nameof(targetDir));
        // The target may not exist yet; creating it lets MinecraftPath point at a real folder.
        Directory.CreateDirectory(targetDir);
        var path = new MinecraftPath(targetDir);

        // This per-call choice is independent of Configure's source and never sets _mirrorForced.
        bool mirrorSelected = downloadSource == "bmclapi";

        // 回退框架（与 DownloadVersionAsync 同）
        Exception? lastEx = null;
        // At most two passes. With "official", pass 0 uses the official source and pass 1 the
        // mirror; with "bmclapi", pass 0 already uses the mirror and any failure there is
        // rethrown.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                // A fresh launcher on each pass, so the mirror choice for pass 1 applies to
                // version data, libraries and assets alike.
                var tempLauncher = new MinecraftLauncher(CreateParameters(path, useMirror: mirrorSelected || attempt == 1, maxThreads));
                // Forwards launcher file events to the caller's progress, if one was given.
                EventHandler<InstallerProgressChangedEventArgs>? handler = (_, e) => progress?.Report(e);
                tempLauncher.FileProgressChanged += handler;
                try
                {
                    var fileProgress = new Progress<InstallerProgressChangedEventArgs>(_ => { });
                    var byteProgress = new Progress<ByteProgress>(_ => { });
                    loaderProgress?.Report($"正在获取 {version} 的版本信息...");
                    // The loader installs below run only after the vanilla files are in place, and
                    // each receives the same mirror choice as this pass.
                    await tempLauncher.InstallAsync(version, fileProgress, byteProgress, cancellationToken);
                    loaderProgress?.Report("原版下载完成，正在安装加载器...");

                    // 安装加载器，返回实际可启动的版本名
                    return loader switch
                    {
                        "fabric" => await FabricService.InstallAsync(version, path, useMirror: mirrorSelected || attempt == 1, loaderProgress, cancellationToken),
                        "quilt" => await new QuiltInstaller(_http).Install(version, path) ?? version,
                        "forge" => await LoaderService.InstallForgeAsync(version, RequireLoaderVersion(loader, loaderVersion), targetDir, javaPath, useMirror: mirrorSelected || attempt == 1, loaderProgress, cancellationToken),
                        "neoforge" => await LoaderService.InstallNeoForgeAsync(RequireLoaderVersion(loader, loaderVersion), targetDir, javaPath, useMirror: mirrorSelected || attempt == 1, loaderProgress, cancellationToken),
                        _ => version    // 其他：按原版启动
                    };
                }
                finally
                {
                    // Detaching in finally means a failed pass 0 launcher reports nothing more to
                    // the caller's progress.
                    tempLauncher.FileProgressChanged -= handler;
                }
            }
            catch (Exception ex)
            {
                // Cancellation is rethrown as is, so it never triggers the mirror retry.
                if (cancellationToken.IsCancellationRequested) throw;
                // Keeps the failure so the final throw can report it.
                lastEx = ex;
                // attempt==0 失败：
                if (mirrorSelected || attempt == 1) throw;   // 用户配了 BMCLAPI 或本轮已是镜像 → 直接抛
                // Raises the UI notice on each call that falls back, unlike
                // ActivateMirrorFallback, which raises it once per session.
                MirrorFallbackActivated?.Invoke(this, EventArgs.Empty);
                // 下一轮 attempt=1 用镜像
            }
        }
        // Every pass either returns or rethrows, so this line only gives the method a final exit.
        throw lastEx ?? new InvalidOperationException("下载失败");
    }

    /// <summary>
    /// Forge and NeoForge need an explicit loader version; the value is trimmed, so " 47.2.0 "
    /// becomes "47.2.0".
    /// </summary>
    private static string RequireLoaderVersion(string loader, string? loaderVersion)
    {
        if (string.IsNullOrWhiteSpace(loaderVersion))
            throw new InvalidOperationException($"请先选择要安装的 {loader} 版本");
        return loaderVersion.Trim();
    }

    /// <summary>构建启动选项，附带 JVM 参数与 Java 运行时。</summary>
    public static MLaunchOption BuildLaunchOption(MSession session, int maxRamMb, string? javaPath,
        string extraJvmArguments = "", int screenWidth = 854, int screenHeight = 480, bool fullScreen = false)
    {
        // Resolution and full-screen values pass straight through; the defaults are 854×480,
        // windowed.
        var option = new MLaunchOption
        {
            Session = session,
            MaximumRamMb = maxRamMb,
            ScreenWidth = screenWidth,
            ScreenHeight = screenHeight,
            FullScreen = fullScreen
        };
        // A blank path leaves the Java choice to the launcher library.
        if (!string.IsNullOrWhiteSpace(javaPath)) option.JavaPath = javaPath;
        // Splits on single spaces and drops empty pieces, so "-Xss2M  -Dfoo=bar" yields two
        // arguments.
        if (!string.IsNullOrWhiteSpace(extraJvmArguments))
            option.ExtraJvmArguments = extraJvmArguments
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(token => new MArgument(token)).ToArray();
        return option;
    }

    /// <summary>
    /// 启动指定版本。
    /// installIfNeeded=true → 未安装的版本直接补全并启动；
    /// installIfNeeded=false → 仅构建进程不下载，需由调用方先判定 IsVersionReady。
    /// </summary>
    public async Task<System.Diagnostics.Process> LaunchAsync(string version, MLaunchOption option, bool installIfNeeded = true)
    {
        // installIfNeeded decides between completing the files and only building the process.
        EnsureLauncher();
        try
        {
            // This route downloads any missing files before building the process.
            if (installIfNeeded)
                return await _launcher!.InstallAndBuildProcessAsync(version, option);

            // No download here, so the files must already be complete, which is what
            // IsVersionReady checks.
            var process = await _launcher!.BuildProcessAsync(version, option);
            // 访问 Id 抛异常说明进程尚未启动，此时补 Start()，保证 PID 可用且不重复启动。
            try
            {
                // Reading Id succeeds only for a started process, so Start runs only when the
                // build did not already start it.
                _ = process.Id;
            }
            catch (InvalidOperationException)
            {
                // Started here so the caller always gets a running process with a PID.
                process.Start();
            }
            return process;
        }
        catch when (!UseMirror && installIfNeeded)
        {
            // 走官方源失败 → 兜底切换 BMCLAPI 重试
            ActivateMirrorFallback();
            // Only the installing route is retried; a failure with installIfNeeded false, or on
            // the mirror, propagates.
            return await _launcher!.InstallAndBuildProcessAsync(version, option);
        }
    }

    /// <summary>指定版本的启动产物是否已就绪：自身 json 存在 + jar（或父版本）+ 资源索引 + Windows 适用的库文件。加载器版本由其父版本鉴定。</summary>
    public bool IsVersionReady(string version)
    {
        // Any exception while reading or parsing, such as malformed JSON, counts as not ready.
        try { return CheckVersionReady(version, 0); }
        catch { return false; }
    }

    /// <summary>
    /// Checks in order: own json, then parent or own jar, then asset index, then libraries. The
    /// first missing file returns false.
    /// </summary>
    private bool CheckVersionReady(string version, int depth)
    {
        // Depth 0 through 4 are allowed, so a chain of up to five versions is checked and deeper
        // or circular chains fail.
        if (depth > 4) return false;  // 防继承链成环
        var vDir = Path.Combine(_gamePath, "versions", version);
        var vJson = Path.Combine(vDir, $"{version}.json");
        // Without its own json a version is not installed, whatever files exist.
        if (!File.Exists(vJson)) return false;
        using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(vJson));
        var root = doc.RootElement;

        // 1) 加载器 profile：本地无 jar，由父版本鉴定
        if (root.TryGetProperty("inheritsFrom", out var inh))
        {
            var parentName = inh.GetString();
            // A blank parent name or an unready parent fails the child before its own assets and
            // libraries are checked.
            if (string.IsNullOrWhiteSpace(parentName) || !CheckVersionReady(parentName!, depth + 1)) return false;
        }
        else
        {
            // 2) 原版/可启动 jar：本地 jar 须存在
            var jar = root.TryGetProperty("jar", out var j) ? j.GetString() : null;
            // With no "jar" property the jar is named after the version; "jar": "1.20.1" in
            // version X checks versions/X/1.20.1.jar.
            if (string.IsNullOrWhiteSpace(jar)) jar = version;
            if (!File.Exists(Path.Combine(vDir, jar + ".jar"))) return false;
        }

        // 3) 资源索引
        if (root.TryGetProperty("assetIndex", out var ai) && ai.TryGetProperty("id", out var aid))
        {
            var idx = aid.GetString();
            // A json with no asset index, or a blank id, skips this check.
            if (!string.IsNullOrWhiteSpace(idx) && !File.Exists(Path.Combine(_gamePath, "assets", "indexes", idx + ".json")))
                return false;
        }

        // 4) 适用于 Windows 的 libraries
        if (root.TryGetProperty("libraries", out var libs) && libs.ValueKind == System.Text.Json.JsonValueKind.Array)
        {
            foreach (var lib in libs.EnumerateArray())
            {
                // Entries without downloads.artifact.path, such as native-only entries, are
                // skipped rather than failed.
                if (!(lib.TryGetProperty("downloads", out var d) && d.TryGetProperty("artifact", out var art)
                      && art.TryGetProperty("path", out var lp)))
                    continue;
                var p = lp.GetString();
                // Libraries whose rules exclude Windows need not exist locally.
                if (string.IsNullOrWhiteSpace(p) || !IsLibraryAllowedOnWindows(lib)) continue;
                // Paths resolve under the game path's libraries folder, using the json's relative
                // path.
                if (!File.Exists(Path.Combine(_gamePath, "libraries", p))) return false;
            }
        }
        return true;
    }

    /// <summary>库条目是否适用 Windows（按 rules：适用于 Windows 的规则依 action 决定；无 rules 默认适用）。</summary>
    private static bool IsLibraryAllowedOnWindows(System.Text.Json.JsonElement lib)
    {
        // A missing or non-array "rules" means the library applies everywhere.
        if (!lib.TryGetProperty("rules", out var rules) || rules.ValueKind != System.Text.Json.JsonValueKind.Array) return true;
        // With rules present, a library that no rule matches is excluded.
        bool result = false;
        foreach (var rule in rules.EnumerateArray())
        {
            bool matches = true;
            // A rule with no os name, or os name "windows" in any case, matches; any other name
            // does not.
            if (rule.TryGetProperty("os", out var os) && os.TryGetProperty("name", out var n))
            {
                var name = n.GetString();
                if (!string.IsNullOrWhiteSpace(name) && !name.Equals("windows", StringComparison.OrdinalIgnoreCase))
                    matches = false;
            }
            if (matches)
            {
                // A missing action counts as allow; only "disallow", in any case, denies.
                bool allow = !string.Equals(rule.TryGetProperty("action", out var act) ? act.GetString() : "allow",
                    "disallow", StringComparison.OrdinalIgnoreCase);
                // The last matching rule wins: [allow, disallow os=osx] gives true, and [allow
                // os=osx] gives false.
                result = allow;
            }
        }
        return result;
    }

    /// <summary>
    /// Installs Fabric into CurrentPath with the library's default hosts, whatever the mirror
    /// setting.
    /// </summary>
    public async Task<string> InstallFabricAsync(string gameVersion)
    {
        EnsureLauncher();
        // Uses the shared client, so the installer must not outlive Dispose.
        var installer = new FabricInstaller(_http);
        return await installer.Install(gameVersion, CurrentPath);
    }

    /// <summary>
    /// Same as the Fabric path, but the installer's result may be null and is passed on as is.
    /// </summary>
    public async Task<string?> InstallQuiltAsync(string gameVersion)
    {
        EnsureLauncher();
        var installer = new QuiltInstaller(_http);
        return await installer.Install(gameVersion, CurrentPath);
    }

    /// <summary>
    /// Built once against the account store file and cached, so silent and interactive logins share
    /// one handler.
    /// </summary>
    private JELoginHandler EnsureMsHandler()
        => _msHandler ??= new JELoginHandlerBuilder().WithAccountManager(ConfigService.AccountStorePath).Build();

    /// <summary>检测是否已安装 WebView2 运行时（微软授权窗口依赖），检查系统级与用户级注册表。</summary>
    public static bool IsWebView2RuntimeInstalled()
    {
        var clientGuid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        var keyPaths = new[]
        {
            @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\" + clientGuid,
            @"SOFTWARE\Microsoft\EdgeUpdate\Clients\" + clientGuid
        };
        // Four keys are checked, both registry hives times both paths; the first non-blank "pv"
        // value returns true.
        foreach (var root in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (var kp in keyPaths)
            {
                try
                {
                    using var key = root.OpenSubKey(kp);
                    // A missing key or a non-string value counts as absent, not as an error.
                    var pv = key?.GetValue("pv") as string;
                    if (!string.IsNullOrWhiteSpace(pv)) return true;
                }
                catch { /* 某些环境访问注册表可能受限，忽略后继续判定 */ }
            }
        }
        return false;
    }

    /// <summary>静默登录：账户文件存在即尝试，失败返回 null（不弹窗）。</summary>
    public async Task<MSession?> TrySilentMicrosoftLoginAsync()
    {
        // Skips building the handler when there is no stored account to reuse.
        if (!File.Exists(ConfigService.AccountStorePath)) return null;
        try { return await EnsureMsHandler().AuthenticateSilently(); }
        catch { return null; }
    }

    /// <summary>交互式登录（弹出微软授权窗口）。</summary>
    public async Task<MSession> LoginMicrosoftAsync()
    {
        // Checked first so the user gets an install hint instead of a failed window.
        if (!IsWebView2RuntimeInstalled())
            throw new InvalidOperationException(
                "系统未安装 Microsoft Edge WebView2 运行时，无法打开微软登录窗口。\n"
                + "请安装后重试：https://go.microsoft.com/fwlink/p/?LinkId=2124703");
        return await EnsureMsHandler().AuthenticateInteractively();
    }

    /// <summary>清除微软账户：退出 + 删除账户缓存文件。</summary>
    public async Task ClearMicrosoftAccountAsync()
    {
        try
        {
            // Sign-out runs only if a handler was built in this session; its failure does not stop
            // the file deletion.
            if (_msHandler is not null)
                await _msHandler.Signout();
        }
        catch { }

        try
        {
            // Deletion runs even when sign-out failed, so the stored account is removed either
            // way.
            if (File.Exists(ConfigService.AccountStorePath))
                File.Delete(ConfigService.AccountStorePath);
        }
        catch { }

        // Dropping the handler forces the next login to build a new one without cached state.
        _msHandler = null;
    }

    /// <summary>从异常树提取可执行的登录失败原因（含微软认证/Xbox 档案各细分类型及处理建议）。</summary>
    public static string DescribeLoginException(Exception ex)
    {
        // The exception list is flat and depth-first, so nested causes appear in the order they
        // wrap each other.
        var flatten = Flatten(ex);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("微软登录失败：");
        // Each flattened exception adds at most one bullet block; known auth types get their error
        // fields.
        foreach (var e in flatten)
            switch (e)
            {
                case MicrosoftOAuthException oauth:   // 微软账号授权失败（登录/刷新令牌）
                    sb.AppendLine("• 微软账号授权失败");
                    if (!string.IsNullOrWhiteSpace(oauth.Error))
                        sb.AppendLine($"  错误代码：{oauth.Error}");
                    if (!string.IsNullOrWhiteSpace(oauth.ErrorDescription))
                        sb.AppendLine($"  说明：{oauth.ErrorDescription}");
                    break;
                case JEAuthException je:              // Xbox / Minecraft 档案失败（已拿到微软令牌）
                    sb.AppendLine("• 已登录微软账号，但获取 Xbox / Minecraft 档案失败");
                    if (!string.IsNullOrWhiteSpace(je.ErrorType))
                        sb.AppendLine($"  类型：{je.ErrorType}");
                    if (!string.IsNullOrWhiteSpace(je.ErrorMessage))
                        sb.AppendLine($"  说明：{je.ErrorMessage}");
                    else if (!string.IsNullOrWhiteSpace(je.Message))
                        sb.AppendLine($"  说明：{je.Message}");
                    break;
                default:
                    var message = e.Message;
                    // Other exceptions with a blank message add nothing.
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        // WebView2 运行时缺失
                        if (e.GetType().Name.Contains("WebView2RuntimeNotFound"))
                        {
                            sb.AppendLine("• 未检测到 WebView2 运行时");
                            sb.AppendLine("  请安装：https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                        }
                        else
                        {
                            sb.AppendLine("• " + message);
                        }
                    }
                    break;
            }
        // The fixed advice is always appended after the specific causes.
        sb.AppendLine();
        sb.AppendLine("常见原因与处理：");
        sb.AppendLine("1. 该微软账号未拥有 Minecraft: Java Edition（需在 minecraft.net 购买/绑定）；");
        sb.AppendLine("2. 账号没有 Xbox 档案，或未成年账号受家庭安全限制 —— 请到 xbox.com 创建档案/调整家庭设置；");
        sb.AppendLine("3. 网络无法访问 login.microsoftonline.com / xboxlive.com —— 可尝试更换网络或系统代理后重试；");
        sb.AppendLine("4. 登录窗口显示异常 —— 请安装/修复 WebView2 运行时，并清除本地登录缓存后重试。");
        // Trimming removes the trailing newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Aggregate wrappers are dropped and their inner exceptions walked; other exceptions are kept,
    /// then their inner chain. Aggregate[A(inner B), C] gives A, B, C.
    /// </summary>
    private static List<Exception> Flatten(Exception ex)
    {
        var list = new List<Exception>();
        void Walk(Exception e)
        {
            // The aggregate itself is never added, only what it contains.
            if (e is AggregateException agg) { foreach (var inner in agg.InnerExceptions) Walk(inner); return; }
            list.Add(e);
            // The chain is followed until InnerException is null.
            if (e.InnerException is not null) Walk(e.InnerException);
        }
        Walk(ex);
        return list;
    }

    /// <summary>
    /// Only the shared client is released; launchers built on it should not be used afterwards.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
