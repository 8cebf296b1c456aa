/*
 * Runs the download tab of the main window: it installs a chosen game version through a dialog,
 * fills the online version list, and imports a modpack archive as a new version folder. Installs
 * and imports both finish by calling RefreshLocalVersionsAsync. The online list is rebuilt from
 * _allOnlineVersions through ApplyOnlineVersionFilter. Values typed into the global path boxes
 * take precedence over the saved _config values, and _launchService is reconfigured before it
 * fetches anything. A modpack import unpacks into a temporary folder, clones an installed base
 * version under a new id, copies the override folders, downloads the listed files and then deletes
 * the temporary folder.
 */
using Microsoft.Win32;
using JaldaVo.Dialogs;
using JaldaVo.Models;
using JaldaVo.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace JaldaVo;

public partial class MainWindow
{
    private static bool _animationsEnabled = true;
    /// <summary>
    /// One client is shared by every modpack file download, so an import reuses it for each file
    /// instead of creating a new one.
    /// </summary>
    private static readonly HttpClient DownloadHttp = CreateDownloadClient();
    /// <summary>
    /// Names are compared case-insensitively, so "15W14A" matches "15w14a".
    /// </summary>
    private static readonly HashSet<string> AprilFoolsVersions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "2.0", "15w14a", "1.RV-Pre1", "3D Shareware v1.34", "20w14infinite",
        "22w13oneblockatatime", "23w13a_or_b", "24w14potato", "25w14craftmine"
    };

    /// <summary>
    /// Opens the install dialog for the version held in the clicked button's Tag. When the install
    /// completes, it adopts the dialog's install folder as the global game path if that folder
    /// differs, then refreshes the lists.
    /// </summary>
    private async void BtnDownloadSpecificGame_Click(object sender, RoutedEventArgs e)
    {
        // Tags that start with the warning sign are ignored. The placeholder rows added in
        // LoadOnlineVersionsAsync use names with that prefix.
        if (sender is Button btn && btn.Tag is string ver && !ver.StartsWith("⚠"))
        {
            // Falls back to "official" when nothing is selected or the selected item has no Tag.
            string src = (CmbDownloadSource.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "official";
            string rootDir = !string.IsNullOrWhiteSpace(TxtGlobalGamePath.Text) ? TxtGlobalGamePath.Text.Trim() : _config.GamePath;
            rootDir = ConfigService.PreferNonSystemDrive(rootDir);
            var dlg = new DownloadVersionDialog(this, ver, rootDir, src, (int)SliderThreads.Value, _launchService, !string.IsNullOrWhiteSpace(TxtGlobalJavaPath.Text)
                    ? TxtGlobalJavaPath.Text.Trim()
                    : _config.JavaPath);

            // Both the dialog result and Completed must be true; a dialog that closes with true
            // but without a finished install changes nothing.
            if (dlg.ShowDialog() == true && dlg.Completed)
            {
                try
                {
                    var installDir = dlg.InstallDir;
                    // Both paths are compared in full form and case-insensitively, so "D:\Games"
                    // and "d:\games" count as the same folder and skip the save and reconfigure.
                    if (!string.Equals(Path.GetFullPath(installDir), Path.GetFullPath(_config.GamePath), StringComparison.OrdinalIgnoreCase))
                    {
                        _config.GamePath = installDir;
                        TxtGlobalGamePath.Text = installDir;
                        ConfigService.SaveGlobal(_config);
                        // The service is reconfigured with the saved source and thread count from
                        // _config, not with the current combo box and slider values.
                        _launchService.Configure(_config.GamePath, _config.DownloadSource, _config.MaxDownloadThreads);
                    }
                    SetStatus($"安装完成：{dlg.InstalledVersionName}");

                    await RefreshLocalVersionsAsync();
                    // The online list is re-filtered only when it has been loaded before.
                    if (_allOnlineVersions.Count > 0)
                        ApplyOnlineVersionFilter();
                }
                catch (Exception ex)
                {
                    // Errors caught here come from saving the config or refreshing the lists,
                    // after the install itself has already finished.
                    MessageBox.Show("刷新版本列表失败：" + ex.Message,
                        "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }
    }

    // 加载在线可安装版本
    private async Task LoadOnlineVersionsAsync(bool force = false)
    {
        // _onlineLoading stops a second load from overlapping one that is still pending, for
        // example a repeated click. It is reset in finally.
        if (_onlineLoading) return;

        // Without force, a list that is already loaded and displayed is reused. A forced call, or
        // an empty cache or list box, starts a new request.
        if (!force && _allOnlineVersions.Count > 0 &&
            LstOnlineVersions.Items.Count > 0)
            return;

        _onlineLoading = true;
        BtnSearchVanilla.IsEnabled = false;

        try
        {
            var downloadSource = (CmbDownloadSource.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "official";
            var gameDir = !string.IsNullOrWhiteSpace(TxtGlobalGamePath.Text) ? TxtGlobalGamePath.Text.Trim() : _config.GamePath;

            // Uses the current UI values rather than the saved config, so the request goes to the
            // selected source.
            _launchService.Configure(gameDir, downloadSource, (int)SliderThreads.Value);
            SetStatus("正在获取在线版本列表...");
            LstOnlineVersions.Items.Clear();
            DownloadBusyLoader.Visibility = Visibility.Visible;
            var versions = await _launchService.GetOnlineVersionsAsync();
            // The cache is cleared only after the request returns. A failed request therefore
            // leaves the previous _allOnlineVersions in place while the list box shows the error
            // row.
            _allOnlineVersions.Clear();

            foreach (var item in versions)
            {
                // Null names and types become empty strings. IsInstalled is looked up in
                // _installedVersionsCache, so it is only as current as that cache.
                _allOnlineVersions.Add(new OnlineVersionItem
                {
                    Name = item.Name ?? "",
                    Type = item.Type ?? "",
                    IsInstalled = _installedVersionsCache.Contains(item.Name ?? "")
                });
            }

            ApplyOnlineVersionFilter();
            // The hint row is added only to the list box and never to _allOnlineVersions. Because
            // the cache stays empty, the next non-forced call loads again.
            if (_allOnlineVersions.Count == 0)
            {
                LstOnlineVersions.Items.Add(new OnlineVersionItem
                {
                    Name = "⚠ 没有可用的在线版本",
                    Type = "请检查网络，或在「设置 → 下载设置」切换为 BMCLAPI 镜像后重试",
                    IsInstalled = false
                });
                SetStatus("在线版本列表为空");
            }
            else
            {
                SetStatus($"已获取 {_allOnlineVersions.Count} 个可用版本");
            }
        }
        catch (Exception ex)
        {
            SetStatus("获取在线版本失败");
            LstOnlineVersions.Items.Clear();
            LstOnlineVersions.Items.Add(new OnlineVersionItem
            {
                Name = "⚠ 加载失败，请检查网络或切换下载源后点击「搜索」重试",
                Type = ex.Message,
                IsInstalled = false
            });
        }
        finally
        {
            DownloadBusyLoader.Visibility = Visibility.Collapsed;
            BtnSearchVanilla.IsEnabled = true;
            _onlineLoading = false;
        }
    }

    /// <summary>
    /// Imports a Modrinth index or a manifest.json pack. It requires the pack's base version to be
    /// installed already, and it creates a new versions subfolder built from that base version.
    /// </summary>
    private async void BtnImportModpack_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择整合包文件",
            Filter = "整合包|*.mrpack;*.zip|所有文件|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;

        // The GUID "N" format gives 32 hex digits without dashes, so each import unpacks into its
        // own folder.
        var tempDir = Path.Combine(Path.GetTempPath(), $"SGCL_pack_{Guid.NewGuid():N}");
        try
        {
            SetStatus("正在解析整合包...");
            SetBusy(true);
            Directory.CreateDirectory(tempDir);
            // Throws for archives that are not valid zips; the outer catch reports this.
            System.IO.Compression.ZipFile.ExtractToDirectory(dialog.FileName, tempDir);

            var versionsDir = Path.Combine(_config.GamePath, "versions");
            // The default name comes from the file name, so "MyPack.mrpack" becomes "MyPack". It
            // is replaced when the pack declares its own name.
            var packName = Path.GetFileNameWithoutExtension(dialog.FileName);
            string? mcVersion = null;
            var fileMap = new List<(string Path, string Url)>();

            var indexFile = Path.Combine(tempDir, "modrinth.index.json");
            var manifestFile = Path.Combine(tempDir, "manifest.json");

            // modrinth.index.json wins when the archive has both index files.
            if (File.Exists(indexFile))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(indexFile));
                var root = doc.RootElement;
                if (root.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String &&
                    !string.IsNullOrWhiteSpace(nameEl.GetString()))
                    packName = nameEl.GetString()!;

                if (root.TryGetProperty("dependencies", out var deps) &&
                    deps.TryGetProperty("minecraft", out var gameEl))
                    mcVersion = gameEl.GetString();

                if (root.TryGetProperty("files", out var filesEl) && filesEl.ValueKind == JsonValueKind.Array)
                {
                    foreach (var f in filesEl.EnumerateArray())
                    {
                        // Entries whose client environment is "unsupported" are skipped; entries
                        // without env are kept.
                        if (f.TryGetProperty("env", out var env) &&
                            env.TryGetProperty("client", out var clientEnv) &&
                            string.Equals(clientEnv.GetString(), "unsupported", StringComparison.OrdinalIgnoreCase))
                            continue;

                        var path = f.TryGetProperty("path", out var pathEl) ? pathEl.GetString() : null;
                        // Only the first non-blank URL in the downloads array is used.
                        var url = f.TryGetProperty("downloads", out var dlEl) && dlEl.ValueKind == JsonValueKind.Array
                            ? dlEl.EnumerateArray().Select(x => x.GetString()).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))
                            : null;
                        if (!string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(url))
                            fileMap.Add((path, url));
                    }
                }
            }
            else if (File.Exists(manifestFile))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(manifestFile));
                var root = doc.RootElement;
                if (root.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String)
                    packName = nameEl.GetString() ?? packName;

                if (root.TryGetProperty("minecraft", out var mcEl) &&
                    mcEl.TryGetProperty("version", out var mcVerEl))
                    mcVersion = mcVerEl.GetString();
            }
            else
            {
                MessageBox.Show("这个压缩包不是可识别的整合包（缺少 modrinth.index.json 或 manifest.json）。", "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The base version must exist as versions/<mcVersion>; this importer does not install
            // it. An early return still runs finally, which clears the busy state and deletes the
            // temporary folder.
            if (string.IsNullOrWhiteSpace(mcVersion) || !Directory.Exists(Path.Combine(versionsDir, mcVersion)))
            {
                MessageBox.Show(
                    $"整合包需要的基础版本「{mcVersion ?? "未知"}」尚未安装。\n\n" +
                    $"请先在「下载 → 原版游戏」安装 {mcVersion}，再回来导入整合包。",
                    "缺少基础版本", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var safeName = SanitizeName(packName);
            var targetDir = Path.Combine(versionsDir, safeName);
            // Resolves name clashes: if "Pack" exists it tries "Pack (2)", then "Pack (3)", and so
            // on until a name is free.
            var suffix = 2;
            while (Directory.Exists(targetDir))
                targetDir = Path.Combine(versionsDir, $"{safeName} ({suffix++})");
            // gameId is the final folder name, and it is reused for the json id, the jar name and
            // the version config.
            var gameId = Path.GetFileName(targetDir);
            Directory.CreateDirectory(targetDir);

            var vanillaJson = Path.Combine(versionsDir, mcVersion, $"{mcVersion}.json");
            // The base version json is cloned with only its id changed. Anything that does not
            // parse as a JSON object throws.
            var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(vanillaJson)) as
                System.Text.Json.Nodes.JsonObject ??
                throw new InvalidOperationException("基础版本的 json 无法解析");
            json["id"] = gameId;
            File.WriteAllText(Path.Combine(targetDir, $"{gameId}.json"),
                json.ToJsonString());

            var sourceJar = Path.Combine(versionsDir, mcVersion, $"{mcVersion}.jar");
            // The jar is copied only if the base version has one, overwriting any existing target
            // jar.
            if (File.Exists(sourceJar))
                File.Copy(sourceJar, Path.Combine(targetDir, $"{gameId}.jar"), true);

            // The two override folders are copied in this order, each only if the archive contains
            // it.
            foreach (var overridesName in new[] { "overrides", "client-overrides" })
            {
                var overridesPath = Path.Combine(tempDir, overridesName);
                if (Directory.Exists(overridesPath))
                    CopyDirectory(overridesPath, targetDir);
            }

            var failCount = 0;
            if (fileMap.Count > 0)
            {
                var idx = 0;
                foreach (var (path, downloadUrl) in fileMap)
                {
                    SetStatus($"正在下载整合包文件 {++idx}/{fileMap.Count}：{path}");
                    // Forward slashes from the index become platform separators before the path is
                    // resolved.
                    var dest = Path.GetFullPath(Path.Combine(targetDir, path.Replace('/', Path.DirectorySeparatorChar)));
                    // Entries that resolve outside targetDir are skipped without being counted as
                    // failures; for example, "../x.jar" lands in the versions folder and is
                    // dropped. Appending the separator stops a sibling folder such as "Pack (2)"
                    // from passing a prefix test against "Pack".
                    if (!dest.StartsWith(Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A failed file only increments failCount, and the import continues with the
                    // remaining files.
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        // Each file is held entirely in memory before it is written.
                        var bytes = await DownloadHttp.GetByteArrayAsync(downloadUrl);
                        await File.WriteAllBytesAsync(dest, bytes);
                    }
                    catch { failCount++; }
                }
            }

            // The new version is saved as isolated and described by the pack name.
            ConfigService.SaveVersion(_config.GamePath, gameId,
                new VersionConfig { IsVersionIsolated = true, Description = $"整合包：{packName}" });
            await RefreshLocalVersionsAsync();
            CmbLocalVersions.SelectedItem = gameId;
            SetStatus($"整合包已导入：{gameId}");
            var warn = failCount > 0 ? $"\n\n注意：有 {failCount} 个文件下载失败，启动前可能需要重新导入。" : "";
            MessageBox.Show($"整合包「{packName}」已导入为新版本：\n{gameId}\n\n可直接在主页选择该版本启动。{warn}",
                failCount > 0 ? "导入完成（有警告）" : "导入成功", MessageBoxButton.OK,
                failCount > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("导入整合包失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
            // Errors during cleanup are swallowed so they cannot replace the message already
            // shown.
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
        }
    }
}
