/*
 * Backs the version management page of the main window: switching its tabs, listing a version's
 * resource packs, shader packs, saves, server list and mods, and saving, renaming or deleting a
 * version. It also holds the status, progress-bar and streaming-download helpers the rest of the
 * window uses. Most handlers act on the version named by _managingVersion and its loaded
 * _versionConfig, and they return early while that name is empty. Folder paths come from
 * ResolveSubDir and ResolveManagingModsDir, which choose between the version's own isolated folder
 * and the shared game folder. _subTabKind records the last listed kind so the open and refresh
 * buttons act on the same folder.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using CmlLib.Core.Auth;
using Microsoft.Win32;
using JaldaVo.Dialogs;
using JaldaVo.Models;
using JaldaVo.Services;

namespace JaldaVo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Asks for confirmation, installs Java while reporting progress, then fills the global Java
    /// path box. The finally block's SetBusy(false) resets both bars to a determinate 0 and hides
    /// the loaders, whether the install succeeded or failed.
    /// </summary>
    private async void BtnDownloadJava_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("将自动下载并安装 Java 21 (Temurin) 到启动器目录，约 200MB。继续吗？",
                "下载 Java", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        try
        {
            SetStatus("正在下载 Java 21...");SetBusy(true);
            await JavaInstaller.InstallAsync((downloaded, total) =>
            {
                // Dispatcher.Invoke runs the UI update on the window's thread, so the installer
                // may raise the callback from any thread.
                Dispatcher.Invoke(() =>
                {
                    // With a known total the text shows whole megabytes by integer division, e.g.
                    // 52428800 of 209715200 bytes gives "50MB / 200MB". A total of 0 means the
                    // size is unknown, so the bars switch back to the indeterminate sweep.
                    if (total > 0) { SetProgress(downloaded, total); SetStatus($"正在下载 Java：{downloaded / 1024 / 1024}MB / {total / 1024 / 1024}MB"); }
                    else { SetBusy(true); SetStatus("正在下载 Java..."); }
                });
            });
            TxtGlobalJavaPath.Text = JavaInstaller.DefaultJavaPath;
            SetStatus("Java 21 安装完成");
            MessageBox.Show("Java 21 安装完成，已自动填入 Java 路径。","成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show("Java 下载失败：" + ex.Message,"错误", MessageBoxButton.OK, MessageBoxImage.Error); SetStatus("Java 下载失败"); }
        finally { SetBusy(false); }
    }
    private void SliderThreads_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label may not be assigned yet when the slider raises ValueChanged while the window
        // is still being built, hence the null check.
        if (TxtThreadsValue != null)
            TxtThreadsValue.Text = ((int)SliderThreads.Value).ToString();
    }

    private void SliderGlobalRam_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TxtGlobalRamValue != null)
            TxtGlobalRamValue.Text = $"{(int)SliderGlobalRam.Value} MB";
    }

    private void SliderVSettingsRam_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (TxtVSettingsRamValue != null)
            TxtVSettingsRamValue.Text = $"{(int)SliderVSettingsRam.Value} MB";
    }

    private void VersionTab_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn) return;
        // A button without a Tag falls back to the overview tab.
        string tag = btn.Tag?.ToString() ?? "overview";
        _currentVersionTab = tag;
        SelectVersionTab(tag);
        HighlightFilterText(btn, VTabOverview, VTabSettings, VTabMods, VTabResourcepack, VTabShader, VTabWorld, VTabServer);
        SlideVerticalPill(VTabPill, VTabPillTransform, btn, VTabHost);
    }

    private void SelectVersionTab(string tag)
    {
        // The resource pack, shader, world and server tabs share one panel and are told apart by
        // LoadSubItems.
        bool isSub = Array.IndexOf(new[] { "resourcepack", "shader", "world", "server" }, tag) >= 0;

        VSetTab_Overview.Visibility = tag == "overview" ? Visibility.Visible : Visibility.Collapsed;
        VSetTab_Settings.Visibility = tag == "settings" ? Visibility.Visible : Visibility.Collapsed;
        VSetTab_Mods.Visibility = tag == "mods" ? Visibility.Visible : Visibility.Collapsed;
        VSetTab_Sub.Visibility = isSub ? Visibility.Visible : Visibility.Collapsed;

        TxtSettingsTitle.Text = tag switch
        {
            "settings" => "版本设置",
            "mods" => "模组管理",
            "resourcepack" => "资源包",
            "shader" => "光影包",
            "world" => "世界",
            "server" => "服务器",
            _ => "版本概览",
        };

        // Mods are re-read from disk each time the tab is opened, so files added outside the
        // launcher show up.
        if (tag == "mods") LoadVersionMods();
        if (isSub)
        {
            // The sub panel reuses the header text chosen above as its own title.
            TxtSubTitle.Text = TxtSettingsTitle.Text;
            LoadSubItems(tag);
        }

        FrameworkElement target = tag switch { "overview" => VSetTab_Overview, "settings" => VSetTab_Settings, "mods" => VSetTab_Mods, _ => VSetTab_Sub };
        FadeInContent(target);
    }

    /// <summary>当前版本下某个子目录(resourcepacks/shaderpacks/saves)，隔离启用时为版本隔离目录。</summary>
    private string ResolveSubDir(string kind)
    {
        // Isolation is only checked when a version is being managed. For example, GamePath "C:\mc"
        // with isolated version "1.20" gives "C:\mc\versions\1.20\shaderpacks", and without
        // isolation "C:\mc\shaderpacks". Any other kind, including "server", returns the base
        // folder itself, which is where servers.dat sits.
        string baseDir = !string.IsNullOrEmpty(_managingVersion) && IsVersionIsolated(_managingVersion)
            ? Path.Combine(_config.GamePath, "versions", _managingVersion)
            : _config.GamePath;
        return kind switch
        {
            "resourcepack" => Path.Combine(baseDir, "resourcepacks"),
            "shader" => Path.Combine(baseDir, "shaderpacks"),
            "world" => Path.Combine(baseDir, "saves"),
            _ => baseDir,
        };
    }

    private void LoadSubItems(string kind)
    {
        // Stored so the open-folder and refresh buttons later work on the kind shown now.
        _subTabKind = kind;
        LstSubItems.Items.Clear();
        string dir = ResolveSubDir(kind);

        // The server tab shows only the servers.dat file. When it is missing, a placeholder row
        // uses Path to carry hint text instead of a real path.
        if (kind == "server")
        {
            string datFile = Path.Combine(dir, "servers.dat");
            if (File.Exists(datFile))
                LstSubItems.Items.Add(new NamedPathItem { Name = "servers.dat", Path = datFile });
            else
                LstSubItems.Items.Add(new NamedPathItem { Name = "还没有服务器列表", Path = "进入游戏后在「多人游戏」添加服务器，会生成 servers.dat" });
            return;
        }

        // A missing folder is not created here; opening it from the button above creates it.
        if (!Directory.Exists(dir))
        {
            LstSubItems.Items.Add(new NamedPathItem { Name = "目录尚未创建", Path = "点击上方「打开文件夹」可自动创建" });
            return;
        }
        try
        {
            // Subfolders come first and files second, each sorted by name ignoring case.
            foreach (var dirPath in Directory.GetDirectories(dir).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
                LstSubItems.Items.Add(new NamedPathItem { Name = Path.GetFileName(dirPath), Path = dirPath });
            foreach (var f in Directory.GetFiles(dir).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
                LstSubItems.Items.Add(new NamedPathItem { Name = Path.GetFileName(f), Path = f });
            // An existing but empty folder gets a placeholder row so the list is never blank.
            if (LstSubItems.Items.Count == 0)
                LstSubItems.Items.Add(new NamedPathItem { Name = "这里还没有内容", Path = dir });
        }
        catch (Exception ex) { MessageBox.Show("读取列表失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// The server kind points at the base folder, so it is opened without being created.
    /// </summary>
    private void BtnOpenSubFolder_Click(object sender, RoutedEventArgs e) 
        => OpenFolder(ResolveSubDir(_subTabKind), createIfMissing: _subTabKind != "server");

    private void BtnRefreshSubItems_Click(object sender, RoutedEventArgs e) => LoadSubItems(_subTabKind);

    private void BtnSaveVersionSettings_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is saved while no version is being managed.
        if (string.IsNullOrEmpty(_managingVersion)) return;
        try
        {
            // The first entry of the isolation box means isolation is on.
            _versionConfig.IsVersionIsolated = CmbVersionIsolation.SelectedIndex == 0;
            _versionConfig.RamMb = (int)SliderVSettingsRam.Value;
            _versionConfig.JavaPath = TxtVJavaPath.Text;
            ConfigService.SaveVersion(_config.GamePath, _managingVersion, _versionConfig);
            SetStatus("版本设置已保存");
            MessageBox.Show($"版本「{_managingVersion}」的设置已保存","成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message,"错误", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void BtnModifyDesc_Click(object sender, RoutedEventArgs e)
    {
        // A null result means the dialog was cancelled, while an empty string is accepted as a
        // description. It is written to disk only when a version is being managed; otherwise it is
        // kept in memory only.
        var result = InputDialog.Show(this, "修改版本描述", "请输入版本描述：", _versionConfig.Description);
        if (result != null)
        {
            _versionConfig.Description = result;
            TxtVOverviewDesc.Text = result;
            if (!string.IsNullOrEmpty(_managingVersion)) ConfigService.SaveVersion(_config.GamePath, _managingVersion, _versionConfig);
        }
    }

    private void BtnRenameVersion_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_managingVersion)) return;
        var newName = InputDialog.Show(this, "重命名版本", "请输入新的版本名称：", _managingVersion)?.Trim();
        // The name is trimmed first; a blank or unchanged name does nothing.
        if (string.IsNullOrWhiteSpace(newName) || newName == _managingVersion) return;
        // "." and ".." pass the invalid-character check but name the current and parent folders,
        // so they are rejected separately.
        if (newName is "." or ".." || newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            MessageBox.Show("版本名包含 Windows 不支持的字符，请更换名称。", "无效名称", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            var oldName = _managingVersion;
            var oldPath = Path.Combine(_config.GamePath, "versions", oldName);
            var newPath = Path.Combine(_config.GamePath, "versions", newName);
            // An existing target folder stops the rename before anything is moved.
            if (Directory.Exists(newPath)) { MessageBox.Show("该版本名已存在","错误",MessageBoxButton.OK,MessageBoxImage.Error); return; }

            // The folder is moved first, so the json and jar are then looked for inside the new
            // folder under their old file names.
            Directory.Move(oldPath, newPath);
            string oldJson = Path.Combine(newPath, oldName + ".json");
            string newJson = Path.Combine(newPath, newName + ".json");
            if (File.Exists(oldJson))
            {
                try
                {
                    // Sets the json "id" to the new name. If parsing or writing fails the error is
                    // ignored and the file is still renamed below. The rewritten json is compact,
                    // not indented.
                    if (JsonNode.Parse(File.ReadAllText(oldJson)) is JsonObject jo)
                    {
                        jo["id"] = newName;
                        File.WriteAllText(oldJson, jo.ToJsonString());
                    }
                }
                catch { }
                File.Move(oldJson, newJson);
            }
            string oldJar = Path.Combine(newPath, oldName + ".jar");
            string newJar = Path.Combine(newPath, newName + ".jar");
            if (File.Exists(oldJar)) File.Move(oldJar, newJar);

            // The state and the overview name are updated only after every move has succeeded; a
            // failure part way leaves them on the old name.
            _managingVersion = newName;
            TxtVOverviewName.Text = newName;
            RefreshLocalVersionsAsync();
        }
        catch (Exception ex) { MessageBox.Show("重命名失败：" + ex.Message,"错误", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void BtnDeleteVersion_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_managingVersion)) return;
        // Deletion is refused while the launched game process is still running.
        if (_gameProcess != null && !_gameProcess.HasExited) { MessageBox.Show("游戏正在运行，请先关闭游戏再删除版本（否则文件被占用会删除失败）。","无法删除",MessageBoxButton.OK,MessageBoxImage.Warning); return; }
        var version = _managingVersion;
        var versionDir = Path.Combine(_config.GamePath, "versions", version);
        if (MessageBox.Show($"确定删除版本 {version}？\n\n将删除：\n{versionDir}\n\n此操作不可恢复！", "确认删除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            // The folder is deleted first; if that throws, the profiles, caches and combo boxes
            // are left unchanged.
            ForceDeleteDirectory(versionDir);
            RemoveLauncherProfiles(version);
            _installedVersionsCache.Remove(version);
            if (CmbLocalVersions.Items.Contains(version)) CmbLocalVersions.Items.Remove(version);
            if (CmbTargetVersion.Items.Contains(version)) CmbTargetVersion.Items.Remove(version);
            // The managed version is gone, so the selection is cleared and the window returns to
            // the launch page.
            _managingVersion = "";
            TxtVOverviewName.Text = "";
            ShowPage(Page_Launch);
            RefreshLocalVersionsAsync();
            SetStatus("已删除版本：" + version);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"删除失败：{ex.Message}\n\n路径：{versionDir}\n请确认游戏已关闭、文件夹没有被资源管理器或杀毒软件占用后重试。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>强制删除整个目录（先清除只读属性，再递归删除）。</summary>
    private static void ForceDeleteDirectory(string dir)
    {
        // A missing folder is a no-op. Directory.Delete fails on read-only entries, so attributes
        // are reset first. Failures on single entries are ignored so that the delete is still
        // attempted.
        if (!Directory.Exists(dir)) return;
        // 1. 先把所有条目的只读/隐藏属性清掉
        foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
        foreach (var d in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories))
            try { File.SetAttributes(d, FileAttributes.Directory); } catch { }
        // 2. 递归删除
        Directory.Delete(dir, recursive: true);
    }

    private void RemoveLauncherProfiles(string version)
    {
        // Removes every profile whose lastVersionId equals the version, ignoring case. Any read,
        // parse or type error, such as a non-string lastVersionId, is swallowed, and the file is
        // left as it was.
        string profilesFile = Path.Combine(_config.GamePath, "launcher_profiles.json");
        if (!File.Exists(profilesFile)) return;
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(profilesFile)) as JsonObject;
            if (root == null) return;
            var profiles = root["profiles"] as JsonObject;
            if (profiles == null) return;
            // Keys are collected first so the profiles object is not changed while it is being
            // enumerated.
            var toRemove = new List<string>();
            foreach (var kv in profiles)
            {
                if (kv.Value is JsonObject p && string.Equals(p["lastVersionId"]?.GetValue<string>(), version, StringComparison.OrdinalIgnoreCase))
                    toRemove.Add(kv.Key);
            }
            if (toRemove.Count == 0) return;
            foreach (var key in toRemove) profiles.Remove(key);
            // The file is rewritten, indented, only when at least one profile was removed.
            File.WriteAllText(profilesFile, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    private void BtnOpenVersionFolder_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_managingVersion)) return;
        OpenFolder(Path.Combine(_config.GamePath, "versions", _managingVersion));
    }

    /// <summary>当前管理版本实际使用的 Mod 目录：启用了版本隔离(本版本或全局)就放进版本隔离目录，否则放在公共 Mod 目录。</summary>
    private string ResolveManagingModsDir()
    {
        // Per-version or global isolation sends mods to versions/<name>/mods. Otherwise the custom
        // mods path is used, or GamePath/mods when that path is blank.
        if (_versionConfig.IsVersionIsolated || _config.IsolateAllVersions)
            return Path.Combine(_config.GamePath, "versions", _managingVersion, "mods");
        if (string.IsNullOrWhiteSpace(_config.ModsPath))
            return Path.Combine(_config.GamePath, "mods");
        return _config.ModsPath;
    }

    private void BtnOpenModsFolder_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(_managingVersion)) return;
        var dir = ResolveManagingModsDir();
        OpenFolder(dir, createIfMissing: true);
    }

    private void OpenFolder(string dir, bool createIfMissing = false)
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists. UseShellExecute hands
            // the folder path to the shell, which opens it in a file window.
            if (createIfMissing) Directory.CreateDirectory(dir);
            if (!Directory.Exists(dir)) { MessageBox.Show("文件夹不存在：\n" + dir, "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception ex) { MessageBox.Show("无法打开文件夹：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

    private void BtnRefreshVersionMods_Click(object sender, RoutedEventArgs e) => LoadVersionMods();

    private void LoadVersionMods()
    {
        // The list is cleared first, so it stays empty when no version is being managed.
        LstVersionMods.Items.Clear();
        if (string.IsNullOrEmpty(_managingVersion)) return;

        string modsDir = ResolveManagingModsDir();
        if (!Directory.Exists(modsDir))
        {
            LstVersionMods.Items.Add(new ModFileInfo { Name = "尚未安装 Mod", Size = "点击上方「从文件安装」添加模组" });
            return;
        }
        try
        {
            // Includes ".jar.disabled" so disabled mods are listed beside active ones; files with
            // other extensions are skipped.
            foreach (var f in Directory.GetFiles(modsDir)
                .Where(f => f.EndsWith(".jar", StringComparison.OrdinalIgnoreCase)
                         || f.EndsWith(".litemod", StringComparison.OrdinalIgnoreCase)
                         || f.EndsWith(".jar.disabled", StringComparison.OrdinalIgnoreCase))
                .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
            {
                var info = new FileInfo(f);
                // Below 1048576 bytes the size is shown in KB, otherwise in MB. For example,
                // 524288 bytes gives "512.0 KB" and 3145728 gives "3.0 MB".
                LstVersionMods.Items.Add(new ModFileInfo { Name = info.Name, Size = info.Length < 1048576 ? $"{info.Length / 1024.0:F1} KB" : $"{info.Length / 1048576.0:F1} MB" });
            }
            if (LstVersionMods.Items.Count == 0)
                LstVersionMods.Items.Add(new ModFileInfo { Name = "尚未安装 Mod", Size = "点击上方「从文件安装」添加模组" });
        }
        catch (Exception ex) { MessageBox.Show("读取 Mod 列表失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async void BtnInstallModFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Filter = "模组文件|*.jar;*.litemod|所有文件|*.*",
            Title = "选择模组文件",
        };
        // The file dialog opens before the version check, so a file picked while no version is
        // managed is discarded.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

        if (string.IsNullOrEmpty(_managingVersion)) return;

        try
        {
            string modsDir = ResolveManagingModsDir();
            Directory.CreateDirectory(modsDir);
            var dest = Path.Combine(modsDir, Path.GetFileName(dialog.FileName));
            // When a file of the same name exists, declining the prompt aborts; accepting lets the
            // copy overwrite it.
            if (File.Exists(dest) && MessageBox.Show("同名 Mod 已存在，是否覆盖？","确认覆盖",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes) return;
            File.Copy(dialog.FileName, dest, overwrite: true);
            LoadVersionMods();
            SetStatus("已安装：" + Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex) { MessageBox.Show("安装失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); }
    }
    /// <summary>
    /// Global isolation short-circuits, so the per-version config is read from disk only when that
    /// flag is off.
    /// </summary>
    private bool IsVersionIsolated(string version)
        => _config.IsolateAllVersions || ConfigService.LoadVersion(_config.GamePath, version).IsVersionIsolated;

    /// <summary>把「常用 JVM 参数」输入框里的参数与 GC 预设合并成最终传给游戏的参数。</summary>
    private string BuildEffectiveJvmArgs()
    {
        // For example, arguments "-Xss2m" with mode "zgc" give "-Xss2m -XX:+UseZGC". With no
        // arguments the Trim drops the leading space, giving "-XX:+UseZGC". Any other mode, null
        // included, appends nothing.
        string args = (_config.JvmArguments ?? "").Trim();
        switch (_config.GcMode)
        {
            case "g1": args = (args + " -XX:+UseG1GC -XX:MaxGCPauseMillis=50").Trim(); break;
            case "zgc": args = (args + " -XX:+UseZGC").Trim(); break;
            default: break; // default：不额外追加任何 GC 参数
        }
        return args;
    }

    /// <summary>同步状态文字到两个状态栏(左下角 / 下载页)。</summary>
    private void SetStatus(string text)
    {
        TxtStatus.Text = text;
        // The download page's label may be absent, so it is null-checked; the main status label is
        // not.
        if (TxtDownloadStatus != null) TxtDownloadStatus.Text = text;
    }

    /// <summary>重置两个加载条，indeterminate 时进入「不确定进度」(扫动动画)。</summary>
    private void SetBusy(bool indeterminate)
    {
        foreach (var pb in new[] { ProgressBar, PbDownload })
        {
            if (pb == null) continue;
            pb.Visibility = Visibility.Visible;
            // Removing the running animation lets the local Value set below take effect, since an
            // animated value overrides a local one.
            pb.BeginAnimation(ProgressBar.ValueProperty, null);
            pb.IsIndeterminate = indeterminate;
            pb.Maximum = 100;
            pb.Value = 0;
        }
        SetProgressLabels(indeterminate ? "…" : "0%");
        SetLoaderVisibility(indeterminate);
    }

    /// <summary>两个加载条同步到具体进度(0 ~ max)。</summary>
    private void SetProgress(double value, double max)
    {
        // A max of zero or less is treated as 100, and the value is clamped into 0..max.
        double safeMax = max > 0 ? max : 100;
        double clamped = Math.Clamp(value, 0, safeMax);
        foreach (var pb in new[] { ProgressBar, PbDownload })
        {
            if (pb == null) continue;
            pb.Visibility = Visibility.Visible;
            pb.IsIndeterminate = false;
            // When the maximum is unchanged the bar animates on from its current value, capped to
            // the max; a new maximum restarts it at 0. For example, with max 200, current 50 and a
            // new value of 80, it animates from 50 to 80 over 140 ms.
            double from = Math.Abs(pb.Maximum - safeMax) < 0.001
                ? Math.Min(pb.Value, safeMax)
                : 0;
            pb.BeginAnimation(ProgressBar.ValueProperty, null);
            pb.Maximum = safeMax;
            pb.Value = from;
            if (_animationsEnabled)
            {
                // HoldEnd keeps the bar at the target value after the animation ends.
                pb.BeginAnimation(ProgressBar.ValueProperty, new System.Windows.Media.Animation.DoubleAnimation(
                    from,
                    clamped,
                    TimeSpan.FromMilliseconds(140))
                {
                    EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
                    FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd,
                });
            }
            else
            {
                pb.BeginAnimation(ProgressBar.ValueProperty, null);
                pb.Value = clamped;
            }
        }
        // For example, 80 of 200 shows "40%". The loader stays visible until the value reaches the
        // max.
        SetProgressLabels($"{clamped / safeMax * 100:F0}%");
        SetLoaderVisibility(clamped < safeMax);
    }

    private void SetProgressLabels(string text)
    {
        if (TxtProgressPercent != null) TxtProgressPercent.Text = text;
        if (TxtDownloadProgressPercent != null) TxtDownloadProgressPercent.Text = text;
    }

    private void SetLoaderVisibility(bool active)
    {
        var visibility = active ? Visibility.Visible : Visibility.Collapsed;
        if (BusyLoader != null) BusyLoader.Visibility = visibility;
        if (DownloadBusyLoader != null) DownloadBusyLoader.Visibility = visibility;
    }

    private static async Task DownloadFileAsync(
        string url,
        string destination,
        Action<long, long>? onProgress = null,
        CancellationToken ct = default)
    {
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
        // rather than buffered in memory. A non-success status throws before any file is created.
        using var response = await DownloadHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // A missing Content-Length becomes 0, which the Java download handler treats as unknown
        // size.
        var total = response.Content.Headers.ContentLength ?? 0;
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        // FileMode.Create truncates any existing file at the destination.
        await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);

        var buffer = new byte[80 * 1024];
        long downloaded = 0;
        // Starting at minus 1 MB makes the first chunk report at once, since its gap is already
        // over 512 KB. After that, a report goes out every 512 KB or when the byte count reaches
        // the known total.
        long lastReported = -1024 * 1024;

        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            downloaded += read;

            if (downloaded - lastReported >= 512 * 1024 || downloaded == total)
            {
                onProgress?.Invoke(downloaded, total);
                lastReported = downloaded;
            }
        }

        // A final report always follows the loop, so completion is reported even when the total is
        // unknown. It may repeat the last report made inside the loop.
        onProgress?.Invoke(downloaded, total);
    }
}
