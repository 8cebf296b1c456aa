/*
 * Drives the mod detail page and the global settings page. Clicking a search result opens the
 * detail page. It lists the project's files ranked against locally installed versions and the
 * preferred loader, and downloads a chosen file into a folder resolved from the target version and
 * content type. SelectedTargetVersion, PopulateTargetVersionCombo and ResolveDefaultModsDir share
 * the rule that an entry starting with "（" is a placeholder and not a real version. The update
 * handlers share _latestUpdate: the check sets it, and installing and opening the site read it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using JaldaVo.Services;
using JaldaVo.Models;
using Microsoft.Win32;
using CmlLib.Core;
using CmlLib.Core.Auth.Microsoft;
using CmlLib.Core.ProcessBuilder;
using CmlLib.Core.Version;

namespace JaldaVo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both the text and the Tag of each item come from _installedVersionsCache, sorted descending
    /// by ordinal string order rather than numerically. For example, "1.9" sorts above "1.21"
    /// because '9' &gt; '2'. The previous choice is captured before Items.Clear so it can be
    /// re-selected by Tag afterwards. Index 0, the entry with an empty Tag, is the fallback.
    /// </summary>
    private void RebuildModGameVersionFilter()
    {
        if (CmbModGameVersion == null) return;
        var keep = CurrentModGameVersion;
        CmbModGameVersion.Items.Clear();
        CmbModGameVersion.Items.Add(new ComboBoxItem { Content = "全部版本", Tag = "" });
        foreach (var ver in _installedVersionsCache.OrderByDescending(v => v, StringComparer.OrdinalIgnoreCase))
        {
            var loader = DetectLoader(ver);
            // The loader suffix is added only when DetectLoader returns a non-empty name.
            var label = loader.Length == 0 ? ver : ver + "（" + LoaderDisplayName(loader) + "）";
            CmbModGameVersion.Items.Add(new ComboBoxItem { Content = label, Tag = ver });
        }
        foreach (var item in CmbModGameVersion.Items.OfType<ComboBoxItem>())
        {
            if ((item.Tag?.ToString() ?? "") == keep)
            {
                CmbModGameVersion.SelectedItem = item;
                return;
            }
        }
        CmbModGameVersion.SelectedIndex = 0;
    }
    private void LstModrinthResults_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Only items with a non-empty Id open details. The task is discarded because
        // LoadModDetailAsync catches its own exceptions.
        if (LstModrinthResults.SelectedItem is ProjectItem item && !string.IsNullOrEmpty(item.Id))
            _ = LoadModDetailAsync(item);
    }
    /// <summary>
    /// The header fields are filled immediately and the file list is cleared, so the page shows at
    /// once while versions load.
    /// </summary>
    private async Task LoadModDetailAsync(ProjectItem item)
    {
        try
        {
            ShowPage(Page_ModDetail);
            TxtDetailTitle.Text = item.Title;
            TxtDetailName.Text = item.Title;
            TxtDetailDesc.Text = item.Description;
            ImgDetailIcon.Source = null;
            if (!string.IsNullOrWhiteSpace(item.IconUrl))
            {
                // A malformed icon URL or a failed image load is swallowed, leaving the icon
                // empty.
                try { ImgDetailIcon.Source = new BitmapImage(new Uri(item.IconUrl)); } catch { }
            }
            LstDetailVersions.Items.Clear();
            DetailBusyLoader.Visibility = Visibility.Visible;
            // This must run before ResolveModDownloadDir and before reading SelectedTargetVersion,
            // because both read the freshly repopulated target combo.
            PopulateTargetVersionCombo();
            TxtModDownloadDir.Text = ResolveModDownloadDir(_currentSearchType);
            var versions = await ModrinthService.GetVersionsAsync(item.Id);
            var targetVer = SelectedTargetVersion;
            var preferredLoader = CurrentModLoader;
            // With no loader filter chosen, the loader detected for the target version is used as
            // the preference.
            if (string.IsNullOrEmpty(preferredLoader)) preferredLoader = DetectLoader(targetVer);
            // Each file gets +100 for every installed version named in its comma-separated
            // GameVersion, and +60 when its loader name contains the preferred loader, ignoring
            // case. Example: "1.20.1, 1.20.4" with both versions installed and a matching loader
            // scores 260. The score is written onto the file object itself, and the stable sort
            // keeps the service order among ties.
            var sorted = versions.Select(f => {
                int score = 0;
                foreach (var ver in _installedVersionsCache)
                {
                    if (f.GameVersion.Split(',').Any(g => g.Trim().Equals(ver, StringComparison.OrdinalIgnoreCase))) score += 100;
                }
                if (!string.IsNullOrEmpty(preferredLoader) && f.LoaderName.IndexOf(preferredLoader, StringComparison.OrdinalIgnoreCase) >= 0) score += 60;
                f.PriorityScore = score;
                return f;
            }).OrderByDescending(f => f.PriorityScore).ToList();
            // GroupBy keeps keys in first-appearance order, so the group holding the top-scoring
            // file comes first and each group's files stay in score order.
            var groups = sorted.GroupBy(f => f.LoaderName).Select(g => new ModLoaderGroup { LoaderName = g.Key, Files = g.ToList() }).ToList();
            foreach (var group in groups) LstDetailVersions.Items.Add(group);
            // A project with no files still gets one placeholder group with an empty file list, so
            // the list is never blank.
            if (groups.Count == 0) LstDetailVersions.Items.Add(new ModLoaderGroup { LoaderName = "该项目没有可下载的文件", Files = new List<ModFileItemDetail>() });
            DetailBusyLoader.Visibility = Visibility.Collapsed;
            SetStatus($"已加载 {sorted.Count} 个文件");
        }
        catch (Exception ex)
        {
            // The busy indicator is hidden on failure too; the version list stays cleared.
            MessageBox.Show("加载详情失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            DetailBusyLoader.Visibility = Visibility.Collapsed;
        }
    }
    private void BtnBackToDownload_Click(object sender, RoutedEventArgs e) { ShowPage(Page_Download); }
    private async void BtnDownloadModFile_Click(object sender, RoutedEventArgs e)
    {
        // Each download button carries its ModFileItemDetail in Tag.
        if (!(sender is Button btn) || !(btn.Tag is ModFileItemDetail file)) return;
        if (string.IsNullOrWhiteSpace(file.DownloadUrl))
        {
            MessageBox.Show("该文件缺少下载地址，无法下载", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var selected = SelectedTargetVersion;
        // A placeholder entry means there is no local version, so the compatibility check below is
        // skipped.
        if (selected.StartsWith("（")) selected = "";
        // Matching is loose: an entry passes if it equals the target ignoring case, or if either
        // string contains the other (case-sensitive). For example, target "1.20.1" passes against
        // "1.20". The prompt appears only when every entry misses, and never for an empty
        // GameVersion or "All Versions".
        if (!string.IsNullOrEmpty(selected) &&
            !string.IsNullOrEmpty(file.GameVersion) &&
            file.GameVersion != "All Versions" &&
            !file.GameVersion.Split(',').Any(v => v.Trim().Equals(selected, StringComparison.OrdinalIgnoreCase) || v.Trim().Contains(selected) || selected.Contains(v.Trim())))
        {
            var r = MessageBox.Show(
                $"该文件支持版本：{file.GameVersion}\n目标版本：{selected}\n可能不兼容，仍要下载吗？",
                "兼容性提示", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (r != MessageBoxResult.Yes) return;
        }
        // A folder typed by the user wins; an empty box falls back to the resolved default.
        string targetDir = TxtModDownloadDir.Text.Trim();
        if (string.IsNullOrWhiteSpace(targetDir)) targetDir = ResolveModDownloadDir(_currentSearchType);
        try
        {
            SetStatus("正在下载 " + file.FileName + "...");
            SetBusy(true);
            Directory.CreateDirectory(targetDir);
            string fileName;
            // The name is the URL path's last segment, percent-decoded, so ".../Some%20Mod.jar"
            // becomes "Some Mod.jar". It falls back to file.FileName when the URI fails to parse
            // or yields nothing. Decoding happens after GetFileName, so a decoded '/' is later
            // replaced with '_' by the invalid-character loop.
            try { fileName = Uri.UnescapeDataString(Path.GetFileName(new Uri(file.DownloadUrl).AbsolutePath)); } catch { fileName = file.FileName; }
            if (string.IsNullOrWhiteSpace(fileName)) fileName = file.FileName;
            foreach (var ch in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(ch, '_');
            string dest = Path.Combine(targetDir, fileName);
            // Declining the overwrite returns from inside try, so finally still clears the busy
            // state.
            if (File.Exists(dest) && MessageBox.Show("文件已存在：\n" + fileName + "\n\n是否覆盖？", "确认覆盖", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            await DownloadFileAsync(file.DownloadUrl, dest, (downloaded, total) => {
                // Progress is shown only when the total size is known. Megabytes are
                // bytes/1024/1024, so 5,242,880 bytes shows as 5.0.
                if (total > 0) { SetProgress(downloaded, total); SetStatus($"正在下载 {fileName}：{downloaded / 1024.0 / 1024:F1} / {total / 1024.0 / 1024:F1} MB"); }
            });
            SetStatus("下载完成：" + fileName);
            // The installed-mods list is reloaded only while a version's mods are being managed.
            if (!string.IsNullOrEmpty(_managingVersion)) LoadVersionMods();
        }
        catch (Exception ex)
        {
            MessageBox.Show("下载失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            SetStatus("下载失败");
        }
        finally { SetBusy(false); }
    }
    /// <summary>
    /// The resolution order is: the combo's item unless it is a placeholder, then _managingVersion,
    /// then the main local-version selection, then an empty string.
    /// </summary>
    private string SelectedTargetVersion { get {
        var sel = CmbTargetVersion?.SelectedItem as string;
        if (sel != null && !sel.StartsWith("（")) return sel;
        return string.IsNullOrEmpty(_managingVersion) ? CmbLocalVersions.SelectedItem?.ToString() ?? "" : _managingVersion;
    } }
    /// <summary>
    /// The combo uses the same descending string order as the filter. When nothing is installed, a
    /// placeholder is added and selected. Otherwise it prefers _managingVersion, then the main
    /// local selection if present, then the first entry.
    /// </summary>
    private void PopulateTargetVersionCombo()
    {
        if (CmbTargetVersion == null) return;
        CmbTargetVersion.Items.Clear();
        foreach (var ver in _installedVersionsCache.OrderByDescending(v => v, StringComparer.OrdinalIgnoreCase))
            CmbTargetVersion.Items.Add(ver);
        if (CmbTargetVersion.Items.Count == 0)
        {
            CmbTargetVersion.Items.Add("（暂无本地版本）");
            CmbTargetVersion.SelectedIndex = 0;
            return;
        }
        var want = !string.IsNullOrEmpty(_managingVersion) ? _managingVersion : CmbLocalVersions.SelectedItem?.ToString();
        if (want != null && CmbTargetVersion.Items.Contains(want)) CmbTargetVersion.SelectedItem = want;
        else CmbTargetVersion.SelectedIndex = 0;
    }
    private void CmbTargetVersion_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised before the window has loaded are ignored.
        if (!IsLoaded) return;
        // The folder box is recomputed only while the detail page is visible. Doing so replaces
        // any folder typed there.
        if (Page_ModDetail.Visibility == Visibility.Visible)
            TxtModDownloadDir.Text = ResolveModDownloadDir(_currentSearchType);
    }
    /// <summary>
    /// Resource packs, shaders, modpacks and datapacks go to fixed subfolders of the game folder,
    /// which falls back to ConfigService.DefaultGamePath when unset. Any other type goes to
    /// ResolveDefaultModsDir.
    /// </summary>
    private string ResolveModDownloadDir(string type)
    {
        string gameDir = string.IsNullOrWhiteSpace(_config.GamePath) ? ConfigService.DefaultGamePath() : _config.GamePath;
        return type switch {
            "resourcepack" => Path.Combine(gameDir, "resourcepacks"),
            "shader" => Path.Combine(gameDir, "shaderpacks"),
            "modpack" => Path.Combine(gameDir, "modpacks"),
            "datapack" => Path.Combine(gameDir, "datapacks"),
            _ => ResolveDefaultModsDir()
        };
    }
    /// <summary>
    /// An isolated target version gets versions/&lt;ver&gt;/mods under _config.GamePath. Otherwise
    /// the configured ModsPath is used, else the mods folder under _config.GamePath.
    /// </summary>
    private string ResolveDefaultModsDir()
    {
        var ver = SelectedTargetVersion;
        if (!string.IsNullOrEmpty(ver) && !ver.StartsWith("（") && IsVersionIsolated(ver))
            return Path.Combine(_config.GamePath, "versions", ver, "mods");
        if (!string.IsNullOrWhiteSpace(_config.ModsPath))
            return _config.ModsPath;
        return Path.Combine(_config.GamePath, "mods");
    }
    private void BtnBrowseModDownloadDir_Click(object sender, RoutedEventArgs e)
    {
        // The current text is used as the starting folder only when it names an existing
        // directory.
        var dlg = new OpenFolderDialog
        {
            Title = "选择下载保存目录",
            InitialDirectory = Directory.Exists(TxtModDownloadDir.Text) ? TxtModDownloadDir.Text : ""
        };
        if (dlg.ShowDialog(this) == true)
            TxtModDownloadDir.Text = dlg.FolderName;
    }
    private void BtnOpenModDownloadDir_Click(object sender, RoutedEventArgs e)
    {
        string dir = TxtModDownloadDir.Text.Trim();
        if (string.IsNullOrWhiteSpace(dir))
        {
            MessageBox.Show("请先填写保存目录", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        OpenFolder(dir);
    }
    private void GlobalSettingsTab_Click(object sender, RoutedEventArgs e)
    {
        // The Tag names the tab and defaults to "launch". The four visibility comparisons and the
        // content switch must list the same tag strings.
        if (!(sender is Button btn)) return;
        string tab = btn.Tag?.ToString() ?? "launch";
        _currentSettingsTab = tab;
        GSetTab_Launch.Visibility = tab == "launch" ? Visibility.Visible : Visibility.Collapsed;
        GSetTab_Theme.Visibility = tab == "theme" ? Visibility.Visible : Visibility.Collapsed;
        GSetTab_Download.Visibility = tab == "download" ? Visibility.Visible : Visibility.Collapsed;
        GSetTab_Update.Visibility = tab == "update" ? Visibility.Visible : Visibility.Collapsed;
        HighlightFilterText(btn, new[] { GTabLaunch, GTabTheme, GTabDownload, GTabUpdate });
        // This moves the selection pill to the clicked button with animation; the highlight above
        // only recolours the text.
        SlideVerticalPill(GTabPill, GTabPillTransform, btn, GTabHost, animate: true);
        FrameworkElement content = tab switch { "theme" => GSetTab_Theme, "download" => GSetTab_Download, "update" => GSetTab_Update, _ => GSetTab_Launch };
        FadeInContent(content);
    }
    private async void BtnCheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons are disabled during the check. Only the newer-version branch re-enables
        // install, so it stays disabled after a failure or when already up to date.
        BtnCheckUpdate.IsEnabled = false;
        BtnInstallUpdate.IsEnabled = false;
        PbUpdate.Visibility = Visibility.Collapsed;
        TxtLatestVersion.Text = "检查中…";
        TxtUpdateNotes.Text = "";
        TxtUpdateStatus.Text = "正在读取官网版本信息…";
        try
        {
            // A null info means the check failed, and error carries the reason.
            var (info, error) = await UpdateService.CheckAsync(_config.UpdateSource);
            if (info == null)
            {
                TxtLatestVersion.Text = "—";
                TxtUpdateStatus.Text = "检查更新失败：" + error;
                return;
            }
            _latestUpdate = info;
            TxtLatestVersion.Text = "v" + info.Version;
            TxtUpdateNotes.Text = string.IsNullOrWhiteSpace(info.Notes) ? "" : "· " + info.Notes;
            // The detected source path is shown only when no update source is configured, i.e.
            // when it was auto-detected.
            string sourceHint = string.IsNullOrWhiteSpace(_config.UpdateSource) ? "\n更新源（自动探测）：" + info.SourcePath : "";
            // The running version is the literal "1.0.0" here and in both status texts; all three
            // must change together.
            if (UpdateService.IsNewer(info.Version, "1.0.0"))
            {
                BtnInstallUpdate.IsEnabled = true;
                TxtUpdateStatus.Text = $"发现新版本 v{info.Version}（当前 v1.0.0），点击「下载并安装」获取安装包。{sourceHint}";
                SetStatus($"发现新版本 v{info.Version}");
            }
            else
            {
                TxtUpdateStatus.Text = "当前已是最新版本（v1.0.0）。" + sourceHint;
                SetStatus("已是最新版本");
            }
        }
        catch (Exception ex)
        {
            TxtLatestVersion.Text = "—";
            TxtUpdateStatus.Text = "检查更新失败：" + ex.Message;
        }
        finally
        {
            BtnCheckUpdate.IsEnabled = true;
        }
    }
    private async void BtnInstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        if (_latestUpdate == null) return;
        BtnCheckUpdate.IsEnabled = false;
        BtnInstallUpdate.IsEnabled = false;
        PbUpdate.Visibility = Visibility.Visible;
        PbUpdate.Value = 0;
        TxtUpdateStatus.Text = "正在下载安装包…";
        try
        {
            // Progress<T> created on the UI thread raises its callbacks on that thread's context,
            // so the handler can update controls. The value is shown as a whole-number percentage.
            IProgress<double> progress = new Progress<double>(p =>
            {
                PbUpdate.Value = p;
                TxtUpdateStatus.Text = $"正在下载安装包… {p:F0}%";
            });
            string installer = await UpdateService.DownloadInstallerAsync(_latestUpdate, progress);
            TxtUpdateStatus.Text = "安装包已下载：" + installer;
            SetStatus("安装包下载完成，正在启动安装程序");
            // UseShellExecute lets the operating system open the downloaded installer by its file
            // association.
            Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
            MessageBox.Show("安装程序已启动，请按向导完成安装。\n安装完成后重新打开启动器即可，游戏与配置不会丢失。", "检查更新", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            TxtUpdateStatus.Text = "下载失败：" + ex.Message;
            MessageBox.Show("下载安装包失败：" + ex.Message, "更新失败", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // Install is re-enabled even after success, so the download can be repeated.
            PbUpdate.Visibility = Visibility.Collapsed;
            BtnCheckUpdate.IsEnabled = true;
            BtnInstallUpdate.IsEnabled = true;
        }
    }
    private void BtnSaveUpdateSource_Click(object sender, RoutedEventArgs e)
    {
        // Saving an empty value clears the source, so the next check auto-detects it.
        _config.UpdateSource = TxtUpdateSource.Text.Trim();
        SaveGlobalConfig();
        TxtUpdateStatus.Text = string.IsNullOrWhiteSpace(_config.UpdateSource) ? "已清空更新源，检查更新时将自动探测本机官网目录。" : "更新源已保存：" + _config.UpdateSource;
        SetStatus("更新源已保存");
    }
    private void BtnOpenUpdateSite_Click(object sender, RoutedEventArgs e)
    {
        string? source = _latestUpdate?.SourcePath;
        string? target = null;
        if (!string.IsNullOrWhiteSpace(source))
        {
            if (source.StartsWith("http", StringComparison.OrdinalIgnoreCase)) target = source;
            else
            {
                string? dir = Path.GetDirectoryName(source);
                string? home = dir == null ? null : Path.Combine(dir, "index.html");
                target = home != null && File.Exists(home) ? home : dir;
            }
        }
        if (string.IsNullOrWhiteSpace(target))
        {
            TxtUpdateStatus.Text = "请先点击「检查更新」定位官网，或在更新源中填写地址。";
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            TxtUpdateStatus.Text = "打开官网失败：" + ex.Message;
        }
    }
    /// <summary>
    /// Clearing the local Background and Foreground values lets each button's style apply again.
    /// The selected button then gets the HoverColor and ThemeColor resources, and a missing or
    /// non-Brush resource leaves it styled.
    /// </summary>
    private static void HighlightTab(Button selected, IEnumerable<Button> group)
    {
        foreach (var b in group)
        {
            b.ClearValue(Control.BackgroundProperty);
            b.ClearValue(Control.ForegroundProperty);
        }
        if (Application.Current.Resources["HoverColor"] is Brush hover)
            selected.Background = hover;
        if (Application.Current.Resources["ThemeColor"] is Brush theme)
            selected.Foreground = theme;
    }
    /// <summary>
    /// Only Foreground is reset and recoloured. params lets callers pass either separate buttons or
    /// an array.
    /// </summary>
    private static void HighlightFilterText(Button selected, params Button[] group)
    {
        foreach (var b in group)
            b.ClearValue(Control.ForegroundProperty);
        if (Application.Current.Resources["ThemeColor"] is Brush theme)
            selected.Foreground = theme;
    }
    /// <summary>
    /// The button's Tag holds the colour hex and its Content is the name shown in the status text;
    /// an empty Tag does nothing.
    /// </summary>
    private void ThemeColor_Click(object sender, RoutedEventArgs e)
    {
        if (!(sender is Button btn)) return;
        var hex = btn.Tag?.ToString();
        if (!string.IsNullOrWhiteSpace(hex))
        {
            ApplyTheme(hex);
            SetStatus($"主题色已切换为 {btn.Content}");
        }
    }
    private void ApplyTheme(string colorHex)
    {
        // ThemeService applies the colour and records it on _config, then the whole global config
        // is written out.
        ThemeService.SaveAndApply(_config, colorHex);
        ConfigService.SaveGlobal(_config);
    }
    private void ChkEnableAnimations_Click(object sender, RoutedEventArgs e)
    {
        // The setting is copied to the config, to the window flag and to the static flag on
        // PickaxeLoader before being saved, so running loaders see the change.
        _config.EnableAnimations = ChkEnableAnimations.IsChecked == true;
        _animationsEnabled = _config.EnableAnimations;
        JaldaVo.Controls.PickaxeLoader.AnimationsEnabled = _animationsEnabled;
        ConfigService.SaveGlobal(_config);
        SetStatus(_animationsEnabled ? "界面动画已开启" : "界面动画已关闭");
    }
    private void BtnSaveGlobalSettings_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only emptiness of the game path is checked before saving.
            if (string.IsNullOrWhiteSpace(TxtGlobalGamePath.Text))
            {
                MessageBox.Show("请填写有效的 .minecraft 路径", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            SaveGlobalConfig();
            SetStatus("全局设置已保存");
            MessageBox.Show("全局设置已保存", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
            // The version list refresh starts only after the success dialog closes and is not
            // awaited.
            _ = RefreshLocalVersionsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"保存失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    private void BtnBrowseGamePath_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = "选择 .minecraft 游戏目录",
            InitialDirectory = Directory.Exists(TxtGlobalGamePath.Text) ? TxtGlobalGamePath.Text : ""
        };
        if (dlg.ShowDialog(this) == true)
        {
            TxtGlobalGamePath.Text = dlg.FolderName;
        }
    }
    private void BtnBrowseModsPath_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = "选择 Mod 保存目录",
            InitialDirectory = Directory.Exists(TxtModsPath.Text) ? TxtModsPath.Text : ""
        };
        if (dlg.ShowDialog(this) == true)
        {
            TxtModsPath.Text = dlg.FolderName;
        }
    }
    private void BtnBrowseJava_Click(object sender, RoutedEventArgs e)
    {
        // This uses the Windows Forms dialog; its first filter entry shows only files named
        // java.exe.
        var dlg = new System.Windows.Forms.OpenFileDialog
        {
            Filter = "Java 可执行文件|java.exe|所有文件|*.*",
            Title = "选择 Java 可执行文件"
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            TxtGlobalJavaPath.Text = dlg.FileName;
        }
    }
}
