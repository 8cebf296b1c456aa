/*
 * Drives the download page of the main window, where a category selector switches between panels
 * for vanilla versions, Modrinth content, local Java runtimes and world saves, and each panel
 * refills its list when it is shown. Modrinth searches share paging state between the first-page
 * load and "load more": the query, the offset, the total hit count and the relaxed-filter flag.
 * The _modLoading flag blocks overlapping requests, and _modSearchPending queues one re-run.
 * Online versions are filtered in memory from _allOnlineVersions by type and keyword. Choosing a
 * game version rebuilds the loader dropdown with the detected loader first, and
 * _rebuildingModFilters suppresses the filter handler while that happens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CmlLib.Core.Installers;
using Microsoft.Win32;
using JaldaVo.Services;
using JaldaVo.Models;

namespace JaldaVo
{
    public partial class MainWindow : Window
    {
        // 本地版本只有 0/1 个时显示文字，多个时显示下拉框
        private void UpdateVersionSelector()
        {
            // The entry count picks the display. Zero shows placeholder text. One shows that entry
            // as text. Two or more show the combo box.
            int count = CmbLocalVersions.Items.Count;
            if (count == 0)
            {
                TxtSingleVersion.Text = "未找到版本";
                TxtSingleVersion.Visibility = Visibility.Visible;
                CmbLocalVersions.Visibility = Visibility.Collapsed;
                return;
            }
            if (count == 1)
            {
                // Selecting index 0 keeps SelectedItem filled even though the combo box is
                // collapsed. DownloadCategory_Click reads SelectedItem to choose the loader order.
                CmbLocalVersions.SelectedIndex = 0;
                TxtSingleVersion.Text = CmbLocalVersions.Items[0]?.ToString() ?? "";
                TxtSingleVersion.Visibility = Visibility.Visible;
                CmbLocalVersions.Visibility = Visibility.Collapsed;
                return;
            }
            // Makes sure a visible multi-entry combo box starts with a selection.
            if (CmbLocalVersions.SelectedIndex < 0) CmbLocalVersions.SelectedIndex = 0;
            TxtSingleVersion.Visibility = Visibility.Collapsed;
            CmbLocalVersions.Visibility = Visibility.Visible;
        }

        // 下载分类图标切换：滑块 + 文字切换
        private void DownloadCategory_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button selected) return;

            // A button without a Tag falls back to "mod", so it lands in the Modrinth branch.
            _currentSearchType = selected.Tag?.ToString() ?? "mod";

            bool isVanilla = _currentSearchType == "vanilla";
            bool isJava = _currentSearchType == "java";
            bool isWorld = _currentSearchType == "world";
            // Every tag other than vanilla, java and world counts as Modrinth content and shares
            // PanelMods. _currentSearchType is then passed to ModrinthService.SearchAsync as the
            // project type.
            bool isMod = !(isVanilla || isJava || isWorld);

            PanelVanilla.Visibility = isVanilla ? Visibility.Visible : Visibility.Collapsed;
            PanelMods.Visibility = isMod ? Visibility.Visible : Visibility.Collapsed;
            PanelJava.Visibility = isJava ? Visibility.Visible : Visibility.Collapsed;
            PanelWorld.Visibility = isWorld ? Visibility.Visible : Visibility.Collapsed;
            // The import-modpack button is shown only for the "modpack" category. The null check
            // covers the case where the button is not available.
            if (BtnImportModpack != null) BtnImportModpack.Visibility = _currentSearchType == "modpack" ? Visibility.Visible : Visibility.Collapsed;

            HighlightFilterText(selected,
                DCatVanilla, DCatMod, DCatModpack, DCatResourcepack, DCatShader, DCatDatapack, DCatWorld, DCatJava);
            SlideVerticalPill(DCatPill, DCatPillTransform, selected, DCatHost, animate: true);

            // Each branch reloads its panel's data first and then fades the panel in.
            if (isJava)
            {
                LoadLocalJavaList();
                FadeInContent(PanelJava);
            }
            else if (isWorld)
            {
                LoadWorldList();
                FadeInContent(PanelWorld);
            }
            else if (isMod)
            {
                // 切到 Mod 模型时清空旧结果并复位计数，按当前筛选重新搜索
                LstModrinthResults.Items.Clear();
                TxtModResultCount.Text = "";

                // 下载页的 Mod/整合包默认跟随「本地版本选择」里的游戏版本（和 MC 版本绑定），
                // 但用户在下拉里选过其他版本时，保留用户的选择，不强制覆盖。
                if (string.IsNullOrEmpty(CurrentModGameVersion) && CmbLocalVersions.SelectedItem is string vid)
                {
                    ReorderModLoadersForVersion(vid);
                }
                else
                {
                    // When CurrentModGameVersion is empty here, "" is passed, and
                    // ReorderModLoadersForVersion then falls back to the cached installed
                    // versions.
                    ReorderModLoadersForVersion(CurrentModGameVersion);
                }

                // The search is fire-and-forget. If a search is already running, LoadModrinthAsync
                // only marks a pending re-run.
                _ = LoadModrinthAsync();
                FadeInContent(PanelMods);
            }
            else
            {
                FadeInContent(PanelVanilla);
            }
        }

        // ====== Java 管理 ======
        /// <summary>
        /// 刷新本地 Java 列表。
        /// </summary>
        private void LoadLocalJavaList()
        {
            LstLocalJava.Items.Clear();
            var found = JavaLocator.FindAll();
            foreach (var path in found)
            {
                // 解析根目录名，让用户知道这是哪个 Java
                string dirName = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(path)) ?? "");
                // The label is taken from two levels above the located path. For example,
                // C:\jdk-21\bin\java.exe yields "jdk-21". A blank result falls back to "Java".
                LstLocalJava.Items.Add(new NamedPathItem
                {
                    Name = string.IsNullOrWhiteSpace(dirName) ? "Java" : dirName,
                    Path = path
                });
            }
            // When nothing is found, a placeholder row is added whose Path field carries
            // instruction text instead of a path.
            if (found.Count == 0)
            {
                LstLocalJava.Items.Add(new NamedPathItem
                {
                    Name = "未检测到 Java",
                    Path = "请点击上方「下载并配置 Java 21」"
                });
            }
        }

        private void BtnRefreshJava_Click(object sender, RoutedEventArgs e) => LoadLocalJavaList();

        private void BtnOpenJavaFolder_Click(object sender, RoutedEventArgs e)
        {
            // Opens the folder two levels above DefaultJavaPath. For example, X\jdk\bin\java.exe
            // opens X\jdk. If either GetDirectoryName returns null, JavaDir is opened instead.
            string? folder = Path.GetDirectoryName(JavaInstaller.DefaultJavaPath);
            OpenFolder(folder == null
                ? JavaInstaller.JavaDir
                : Path.GetDirectoryName(folder) ?? JavaInstaller.JavaDir);
        }

        // ====== 世界管理 ======
        private void LoadWorldList()
        {
            LstWorlds.Items.Clear();
            // Worlds are the subfolders of "saves" under the configured game path. A missing
            // folder produces a single placeholder row.
            string savesDir = Path.Combine(_config.GamePath, "saves");
            if (!Directory.Exists(savesDir))
            {
                LstWorlds.Items.Add(new NamedPathItem { Name = "还没有世界存档", Path = "可点击上方导入 ZIP 世界压缩包" });
                return;
            }
            try
            {
                // Sorts by last write time, newest first, so recently played worlds appear at the
                // top.
                foreach (var dir in Directory.GetDirectories(savesDir)
                             .OrderByDescending(Directory.GetLastWriteTime))
                {
                    LstWorlds.Items.Add(new NamedPathItem { Name = Path.GetFileName(dir), Path = dir });
                }
                // Covers a saves folder that exists but holds no subfolders.
                if (LstWorlds.Items.Count == 0)
                    LstWorlds.Items.Add(new NamedPathItem { Name = "还没有世界存档", Path = "可点击上方导入 ZIP 世界压缩包" });
            }
            catch (Exception ex)
            {
                // An enumeration error is shown as a warning, and any rows added before the
                // failure stay in the list.
                MessageBox.Show("读取世界列表失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnRefreshWorlds_Click(object sender, RoutedEventArgs e) => LoadWorldList();

        private void BtnOpenSavesFolder_Click(object sender, RoutedEventArgs e)
        {
            string savesDir = Path.Combine(_config.GamePath, "saves");
            // Passes createIfMissing so the button works before any world exists.
            OpenFolder(savesDir, createIfMissing: true);
        }

        private void BtnImportWorld_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = "选择世界压缩包", Filter = "世界压缩包|*.zip|所有文件|*.*" };
            if (dlg.ShowDialog(this) != true) return;

            string savesDir = Path.Combine(_config.GamePath, "saves");
            // Each import gets its own temp folder, named with a GUID in "N" format (32 hex
            // digits, no hyphens), so concurrent or repeated imports do not collide.
            string tempRoot = Path.Combine(Path.GetTempPath(), "SGCL_world_" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(savesDir);
                Directory.CreateDirectory(tempRoot);
                ZipFile.ExtractToDirectory(dlg.FileName, tempRoot);

                // ZIP 里可能是直接文件，也可能多包一层文件夹 → 找含 level.dat 的目录
                string? worldRoot = FindWorldRoot(tempRoot);
                // Returning here still runs the finally block, so the extracted files are deleted.
                if (worldRoot == null)
                {
                    MessageBox.Show("这个压缩包里没有找到 level.dat，可能不是有效的世界存档。",
                                    "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The target folder is named after the ZIP file. Importing MyWorld.zip twice gives
                // saves\MyWorld and then saves\MyWorld (2). A third import gives MyWorld (3).
                string baseName = Path.GetFileNameWithoutExtension(dlg.FileName);
                if (string.IsNullOrWhiteSpace(baseName)) baseName = "导入的世界";
                string targetDir = Path.Combine(savesDir, baseName);
                int suffix = 2;
                while (Directory.Exists(targetDir))
                    targetDir = Path.Combine(savesDir, $"{baseName} ({suffix++})");

                // 临时目录和游戏目录不在同一个盘时不能直接移动，改为复制
                if (string.Equals(Path.GetPathRoot(Path.GetFullPath(worldRoot)), Path.GetPathRoot(Path.GetFullPath(targetDir)), StringComparison.OrdinalIgnoreCase))
                    Directory.Move(worldRoot, targetDir);
                else
                    CopyDirectory(worldRoot, targetDir);
                // Refreshes the list so the new world appears without a manual refresh.
                LoadWorldList();
                SetStatus("世界已导入：" + Path.GetFileName(targetDir));
                MessageBox.Show("世界已导入到：\n" + targetDir, "导入成功",
                                MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导入世界失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Cleanup failures are swallowed so they cannot replace the success or error
                // message. After a Move, the temp root can still hold wrapper folders, so it is
                // always deleted.
                try { if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true); } catch { }
            }
        }

        /// <summary>递归查找包含 level.dat 的目录（世界根目录）。</summary>
        private static string? FindWorldRoot(string dir, int depth = 0)
        {
            // Checks the folder itself first, then searches depth-first into subfolders. A
            // level.dat at most two folders below the extraction root is found, and the first hit
            // in GetDirectories order wins.
            if (File.Exists(Path.Combine(dir, "level.dat"))) return dir;
            if (depth >= 2) return null;
            foreach (var sub in Directory.GetDirectories(dir))
            {
                var found = FindWorldRoot(sub, depth + 1);
                if (found != null) return found;
            }
            return null;
        }

        private static string SanitizeName(string name)
        {
            // Replaces each invalid file-name character with an underscore and trims the result. A
            // name left blank falls back to the default modpack name.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = name.Trim();
            return string.IsNullOrWhiteSpace(name) ? "整合包" : name;
        }

        /// <summary>
        /// Recursive copy that overwrites existing files. It is used when a move across drive roots
        /// is not possible.
        /// </summary>
        private static void CopyDirectory(string src, string dest)
        {
            Directory.CreateDirectory(dest);
            foreach (var f in Directory.GetFiles(src))
                File.Copy(f, Path.Combine(dest, Path.GetFileName(f)), overwrite: true);
            foreach (var d in Directory.GetDirectories(src))
                CopyDirectory(d, Path.Combine(dest, Path.GetFileName(d)));
        }

        // ====== 在线版本 / 下载指定版本 ======
        private async void BtnSearchVanilla_Click(object sender, RoutedEventArgs e)
        {
            // The first click fetches the version list over the network. Later clicks only
            // re-filter the cached list.
            if (_allOnlineVersions.Count == 0)
            {
                await LoadOnlineVersionsAsync();
            }
            else
            {
                ApplyOnlineVersionFilter();
            }
        }

        private void FilterVanillaType_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button selected) return;
            // A button without a Tag resets the filter to "all".
            _currentVanillaFilter = selected.Tag?.ToString() ?? "all";

            HighlightFilterText(selected, VFilterAll, VFilterRelease, VFilterSnapshot, VFilterOld, VFilterApril);
            AnimateVanillaFilterPill(selected);

            ApplyOnlineVersionFilter();
        }

        private void BtnClearVanillaSearch_Click(object sender, RoutedEventArgs e)
        {
            TxtVanillaSearch.Clear();
            ApplyOnlineVersionFilter();
            TxtVanillaSearch.Focus();
        }

        private void ApplyOnlineVersionFilter()
        {
            LstOnlineVersions.Items.Clear();
            // A missing search box or missing text is treated as an empty keyword, so only the
            // type filter applies.
            string keyword = TxtVanillaSearch?.Text?.Trim() ?? "";

            IEnumerable<OnlineVersionItem> source = _allOnlineVersions;

            // 按 _currentVanillaFilter 过滤
            source = _currentVanillaFilter switch
            {
                "release" => source.Where(v => v.Type == "release"),
                "snapshot" => source.Where(v => v.Type == "snapshot"),
                "old" => source.Where(v => v.Type is "old_alpha" or "old_beta"),
                "april" => source.Where(v => AprilFoolsVersions.Contains(v.Name)),
                _ => source // "all" 不过滤
            };

            // 再按搜索框关键词过滤，搜索和顶部筛选同时生效
            if (!string.IsNullOrEmpty(keyword))
            {
                // A keyword match is a case-insensitive substring test. Entries with an empty Name
                // are dropped whenever a keyword is set.
                source = source.Where(v => !string.IsNullOrEmpty(v.Name) && v.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase));
            }

            var result = source.ToList();
            foreach (var ver in result) LstOnlineVersions.Items.Add(ver);

            // The hint row is added only when versions have been loaded. Before the first fetch,
            // the list stays blank. The hint text sits in the Type field.
            if (result.Count == 0 && _allOnlineVersions.Count > 0)
            {
                LstOnlineVersions.Items.Add(new OnlineVersionItem
                {
                    Name = "⚠ 没有符合当前条件的版本",
                    Type = "可清空搜索词或切换版本类型"
                });
            }
        }

        /// <summary>
        /// Installer progress may be raised off the UI thread, so Dispatcher.Invoke runs the
        /// updates on the UI thread synchronously.
        /// </summary>
        private void LaunchService_FileProgressChanged(object? sender, InstallerProgressChangedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                // With known totals the bar is determinate; for example, 12 of 40 calls
                // SetProgress(12, 40). A total of 0 switches to the indeterminate busy state.
                if (e.TotalTasks > 0)
                {
                    SetProgress(e.ProgressedTasks, e.TotalTasks);
                    SetStatus($"正在下载：{e.Name}（{e.ProgressedTasks}/{e.TotalTasks}）");
                }
                else
                {
                    SetBusy(true);
                    SetStatus("正在下载：" + e.Name);
                }
            });
        }

        // ====== Mods / 光影 / 资源包（Modrinth） ======
        private async void BtnSearchModrinth_Click(object sender, RoutedEventArgs e)
        {
            await LoadModrinthAsync();
        }

        /// <summary>
        /// Reads the Tag of the selected ComboBoxItem. When nothing is selected, it defaults to
        /// "relevance".
        /// </summary>
        private string CurrentModSort
            => (CmbModSort.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "relevance";

        /// <summary>
        /// An empty string means no game-version filter is sent to the search.
        /// </summary>
        private string CurrentModGameVersion
            => (CmbModGameVersion.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "";

        private string CurrentModLoader
            => (CmbModLoader.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "";

        private async Task LoadModrinthAsync()
        {
            // A call made during a load only sets the pending flag. The finally block of the
            // running load then starts one more search, so rapid changes collapse into a single
            // re-run that uses the latest UI values.
            if (_modLoading) { _modSearchPending = true; return; }

            string rawQuery = TxtSearchQuery.Text.Trim();
            // The alias-expanded query is stored in _lastModQuery, so later pages reuse it even if
            // the text box changes.
            string query = ModSearchAliases.BuildQuery(rawQuery);
            _lastModQuery = query;
            // Paging restarts at offset 0 for every new search.
            _modOffset = 0;
            _modTotalHits = 0;
            try
            {
                _modLoading = true;
                BtnSearchMods.IsEnabled = false;
                BtnLoadMoreMods.Visibility = Visibility.Collapsed;
                LstModrinthResults.Items.Clear();
                TxtModResultCount.Text = string.IsNullOrEmpty(rawQuery) ? "正在加载热门内容..." : "正在搜索「" + rawQuery + "」...";
                SetStatus(string.IsNullOrEmpty(rawQuery) ? "正在加载热门内容..." : "正在搜索 " + rawQuery + "...");
                ModBusyLoader.Visibility = Visibility.Visible;

                // Requests the first page of 30 results with the current sort, version and loader.
                var result = await ModrinthService.SearchAsync(query, _currentSearchType, 0, CurrentModSort, 30, CurrentModGameVersion, CurrentModLoader);

                // 严格筛选 0 结果时自动退回宽筛选
                bool relaxed = false;
                // The broader search is tried only when a version or loader filter was active. It
                // replaces the result only if it actually returns items.
                if (result.Items.Count == 0 && (!string.IsNullOrEmpty(CurrentModGameVersion) || !string.IsNullOrEmpty(CurrentModLoader)))
                {
                    var relaxedResult = await ModrinthService.SearchAsync(query, _currentSearchType, 0, CurrentModSort, 30, "", "");
                    if (relaxedResult.Items.Count > 0)
                    {
                        result = relaxedResult;
                        relaxed = true;
                    }
                }
                // Remembers the relaxation so "load more" requests later pages with the same empty
                // filters.
                _modFiltersRelaxed = relaxed;

                _modTotalHits = result.TotalHits;
                // The offset equals the number of items received. For example, 30 items means the
                // next page starts at 30.
                _modOffset = result.Items.Count;
                foreach (var item in result.Items) LstModrinthResults.Items.Add(item);
                // Hides the list and animates its opacity to 1 over 240 ms with an ease-out curve.
                LstModrinthResults.Opacity = 0;
                LstModrinthResults.BeginAnimation(UIElement.OpacityProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240))
                    { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });

                // The "no results" row is added after _modOffset is set, so it is not counted as a
                // result.
                if (result.Items.Count == 0)
                {
                    LstModrinthResults.Items.Add(new ProjectItem
                    {
                        Title = "未找到相关结果",
                        Description = "换个关键词、游戏版本或加载器筛选试试"
                    });
                }

                // 显示计数 + 是否还有
                UpdateModResultCount();
                // The relaxed note is appended only when a count is displayed.
                // UpdateModResultCount leaves the text empty when nothing was found.
                if (relaxed && !string.IsNullOrEmpty(TxtModResultCount.Text))
                    TxtModResultCount.Text += "（严格筛选无结果，已自动放宽版本/加载器）";
                SetStatus($"共 {result.Items.Count} 项");
            }
            catch (Exception ex)
            {
                // On failure the count text is cleared. The list was already emptied before the
                // request.
                TxtModResultCount.Text = "";
                MessageBox.Show("加载失败：" + ex.Message + "\n\n请检查网络连接后重试。",
                    "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                SetStatus("加载失败");
            }
            finally
            {
                _modLoading = false;
                BtnSearchMods.IsEnabled = true;
                ModBusyLoader.Visibility = Visibility.Collapsed;
                // Runs the queued search after the flags are reset; otherwise the new call would
                // see _modLoading and only re-queue itself.
                if (_modSearchPending) { _modSearchPending = false; _ = LoadModrinthAsync(); }
            }
        }

        private async Task LoadMoreModrinthAsync()
        {
            // "Load more" is simply ignored while busy. Unlike a new search, it does not queue
            // itself.
            if (_modLoading) return;
            try
            {
                _modLoading = true;
                BtnSearchMods.IsEnabled = false;
                BtnLoadMoreMods.IsEnabled = false;
                BtnLoadMoreMods.Visibility = Visibility.Collapsed;
                ModBusyLoader.Visibility = Visibility.Visible;
                TxtModResultCount.Text = "正在加载更多...";

                // Continues from _modOffset with the saved query and the current sort. Version and
                // loader filters are blanked if the first page had to relax them.
                var result = await ModrinthService.SearchAsync(_lastModQuery, _currentSearchType,
                    _modOffset,
                    CurrentModSort,
                    30,
                    _modFiltersRelaxed ? "" : CurrentModGameVersion,
                    _modFiltersRelaxed ? "" : CurrentModLoader);

                _modTotalHits = result.TotalHits;
                // The offset accumulates across pages. For example, 30 then 30 gives 60.
                _modOffset += result.Items.Count;
                foreach (var item in result.Items) LstModrinthResults.Items.Add(item);

                UpdateModResultCount();
                SetStatus($"已加载 {_modOffset} 项");
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载更多失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                // Restores the count text, which was replaced by the loading message.
                UpdateModResultCount();
            }
            finally
            {
                _modLoading = false;
                BtnSearchMods.IsEnabled = true;
                BtnLoadMoreMods.IsEnabled = true;
                ModBusyLoader.Visibility = Visibility.Collapsed;
                // A new search requested during this page load runs now and restarts paging.
                if (_modSearchPending) { _modSearchPending = false; _ = LoadModrinthAsync(); }
            }
        }

        private void UpdateModResultCount()
        {
            // With 60 shown of 250, the text reads 60 / 250 and the load-more button is visible.
            // At 250 of 250 the button is hidden. With zero hits and nothing shown, the text is
            // empty and the button is hidden.
            int shown = Math.Max(0, _modOffset);
            TxtModResultCount.Text = _modTotalHits > 0
                ? $"已显示 {shown} / {_modTotalHits} 项"
                : shown > 0 ? $"已显示 {shown} 项" : "";
            BtnLoadMoreMods.Visibility = shown < _modTotalHits ? Visibility.Visible : Visibility.Collapsed;
        }

        private async void BtnLoadMoreMods_Click(object sender, RoutedEventArgs e)
        {
            await LoadMoreModrinthAsync();
        }

        private void CmbModSort_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The IsLoaded check ignores selection changes made while the window initializes.
            // Otherwise the chosen sort is saved to the global config.
            if (!IsLoaded) return;
            _config.ModSort = CurrentModSort;
            ConfigService.SaveGlobal(_config);
            // A search runs only when a Modrinth category is active.
            if (!(_currentSearchType is "vanilla" or "java" or "world"))
                _ = LoadModrinthAsync();
        }

        private void CmbModFilter_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // _rebuildingModFilters is set while the loader list is cleared and refilled, so those
            // selection changes do not each start a search.
            if (!IsLoaded || _rebuildingModFilters) return;
            // vanilla/java/world 分类时筛选框也不重新搜索
            if (_currentSearchType is "vanilla" or "java" or "world") return;

            if (sender == CmbModGameVersion)
            {
                // A game-version change rebuilds the loader list and resets its selection before
                // the search reads CurrentModLoader.
                ReorderModLoadersForVersion(CurrentModGameVersion);
            }

            _ = LoadModrinthAsync();
        }

        // 从版本名中探测加载器（用于「选了版本就把对应加载器放第一位」的动态排序）。
        // 只用版本字符串本身判断，不扫本地实例。
        private static string DetectLoader(string version)
        {
            // Order matters: "neoforge" contains "forge", so it must be tested first. For example,
            // "1.20.1-neoforge-47" yields "neoforge". No match, or a null input, yields "".
            string v = version?.ToLowerInvariant() ?? "";
            if (v.Contains("neoforge")) return "neoforge";
            if (v.Contains("forge")) return "forge";
            if (v.Contains("quilt")) return "quilt";
            if (v.Contains("fabric")) return "fabric";
            return "";
        }

        /// <summary>
        /// Any tag not listed, including "", maps to the vanilla label.
        /// </summary>
        private static string LoaderDisplayName(string tag) => tag switch
        {
            "neoforge" => "NeoForge",
            "forge" => "Forge",
            "fabric" => "Fabric",
            "quilt" => "Quilt",
            _ => "原版"
        };

        /// 选了 Minecraft 版本后，让匹配该版本的加载器排在列表第一位（不动别的东西）。
        /// 其余选项按固定顺序排在后面。
        private void ReorderModLoadersForVersion(string? versionTag)
        {
            if (CmbModLoader == null) return;
            // Without a version tag, the detection uses the installed version whose name sorts
            // highest. This is an ordinal, case-insensitive comparison, so the order is textual
            // rather than numeric.
            string preferred = string.IsNullOrEmpty(versionTag)
                ? DetectLoader(_installedVersionsCache.OrderByDescending(v => v, StringComparer.OrdinalIgnoreCase).FirstOrDefault() ?? "")
                : DetectLoader(versionTag);
            // If no loader can be detected, the dropdown and _detectedLoader are left unchanged.
            if (string.IsNullOrEmpty(preferred)) return;
            _detectedLoader = preferred;

            _rebuildingModFilters = true;
            try
            {
                // The preferred loader goes first, then the fixed list without it. For "fabric"
                // the order becomes Fabric, all loaders, Forge, NeoForge, Quilt.
                var ordered = new List<(string tag, string label)>
                {
                    (preferred, LoaderDisplayName(preferred))
                };
                foreach (var (tag, label) in new[]
                {
                    ("", "全部加载器"),
                    ("forge", "Forge"),
                    ("neoforge", "NeoForge"),
                    ("fabric", "Fabric"),
                    ("quilt", "Quilt")
                })
                {
                    if (tag != preferred) ordered.Add((tag, label));
                }
                CmbModLoader.Items.Clear();
                foreach (var (tag, label) in ordered)
                    CmbModLoader.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = label, Tag = tag });
                // Selecting index 0 makes the detected loader the active filter.
                CmbModLoader.SelectedIndex = 0;
            }
            finally
            {
                // The flag is cleared in finally so an exception cannot leave the filter handler
                // permanently disabled.
                _rebuildingModFilters = false;
            }
        }
    }
}
