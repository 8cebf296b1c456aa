/*
 * Code-behind for the launcher's main window, covering navigation, animated selection pills,
 * keyboard shortcuts, window chrome, account login and game launch. Each pill method converts a
 * button's position into its host's coordinates, then either snaps the pill to that position or
 * animates its size and offset, depending on the shared _animationsEnabled flag. The Sync* methods
 * first map the current tab or filter string field to a button. Login handlers update _session and
 * _config, persist them with ConfigService.SaveGlobal, then call ApplySessionToUI. Launch tracks
 * the game in _gameProcess, which the Closing handler checks.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using JaldaVo.Models;
using JaldaVo.Services;

namespace JaldaVo
{
    public partial class MainWindow : Window
    {
        // ===== 关于页：社交媒体映射 =====
        private static string SocialDisplayName(string platform) => platform switch
        {
            "douyin" => "抖音",
            "kuaishou" => "快手",
            "bilibili" => "哔哩哔哩",
            _ => platform
        };

        /// <summary>
        /// Builds a one-line installed or not-installed summary for three platform tags by asking
        /// SocialLinkService about each one. It runs on Ctrl+4 and on F5 while the fourth page is
        /// visible.
        /// </summary>
        private void UpdateSocialDetection()
        {
            var platforms = new[] { "douyin", "kuaishou", "bilibili" };
            var lines = platforms.Select(p =>
            {
                bool ok = SocialLinkService.IsClientInstalled(p);
                return SocialDisplayName(p) + "：" + (ok ? "已安装" : "未安装");
            });
            // Select is lazy, so the installation checks actually run here inside string.Join,
            // once per tag each time this method is called.
            TxtSocialDetection.Text = "客户端检测　" + string.Join("　|　", lines);
        }

        /// <summary>
        /// 更多页面社交媒体按钮：优先拉起对应客户端/协议，否则在浏览器中搜索。
        /// </summary>
        private void JumpSocial_Click(object sender, RoutedEventArgs e)
        {
            // Only MenuItem senders are handled. A missing Tag becomes an empty platform string,
            // which SocialDisplayName returns unchanged.
            if (sender is not MenuItem mi) return;
            string platform = mi.Tag?.ToString() ?? "";
            string name = SocialDisplayName(platform);
            try
            {
                // Opening the client by protocol is tried first. On success the status shows the
                // protocol scheme that was used and the method returns, so the browser search runs
                // only when TryOpenClient returns false.
                if (SocialLinkService.TryOpenClient(platform, OwnerName, out string usedProtocol))
                {
                    SetStatus($"已通过{name}客户端协议打开；若未自动定位，请搜索：{OwnerName}（{usedProtocol}://）");
                    return;
                }
                SocialLinkService.OpenWebSearch(platform, OwnerName);
                SetStatus($"未检测到可用的{name}客户端，已在浏览器中搜索：{OwnerName}");
            }
            catch (Exception ex)
            {
                // Exceptions from either attempt, including the web search, end up here and are
                // shown as a warning and a status line.
                MessageBox.Show("打开" + name + "失败：" + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                SetStatus("打开" + name + "失败");
            }
        }

        /// <summary>
        /// Moves the top navigation pill under the given button. The pill's width and X offset take
        /// the button's width and left edge in NavHost coordinates. For example, a button at X=120
        /// with width 80 leaves NavPill.Width at 80 and NavPillTransform.X at 120.
        /// </summary>
        private void AnimateNavIndicator(Button button, bool animate = true)
        {
            if (button == null || NavPill == null || NavHost == null) return;
            // TranslatePoint throws when the button and host share no visual ancestor, and the
            // empty catch then leaves the pill where it was.
            try
            {
                Point pos = button.TranslatePoint(new Point(0, 0), NavHost);
                double x = pos.X;
                double w = button.ActualWidth;
                // A width of zero means the button has not been laid out yet. Returning here keeps
                // the pill from collapsing to nothing.
                if (w <= 0) return;
                // When animations are turned off globally, the pill snaps even if animate is true.
                if (!animate || !_animationsEnabled)
                {
                    NavPill.Width = w;
                    NavPillTransform.X = x;
                    return;
                }
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                // Both animations start from the current rendered width and offset, so an
                // interrupted move carries on from where the pill is. Both last 240 ms with the
                // same ease, so size and position finish together.
                NavPill.BeginAnimation(
                    FrameworkElement.WidthProperty,
                    new DoubleAnimation(NavPill.ActualWidth, w, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
                NavPillTransform.BeginAnimation(
                    TranslateTransform.XProperty,
                    new DoubleAnimation(NavPillTransform.X, x, TimeSpan.FromMilliseconds(240)) { EasingFunction = ease });
            }
            catch { }
        }

        /// <summary>
        /// Same scheme as the navigation pill, applied to the version-type filter row. Here width
        /// animates over 200 ms and offset over 220 ms, so the position settles just after the
        /// size.
        /// </summary>
        private void AnimateVanillaFilterPill(Button button, bool animate = true)
        {
            if (button == null || VanillaFilterPill == null || VanillaFilterHost == null) return;
            try
            {
                Point pos = button.TranslatePoint(new Point(0, 0), VanillaFilterHost);
                double w = button.ActualWidth;
                if (w <= 0) return;
                if (!animate || !_animationsEnabled)
                {
                    VanillaFilterPill.Width = w;
                    VanillaFilterTransform.X = pos.X;
                    return;
                }
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                VanillaFilterPill.BeginAnimation(
                    FrameworkElement.WidthProperty,
                    new DoubleAnimation(VanillaFilterPill.ActualWidth, w, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
                VanillaFilterTransform.BeginAnimation(
                    TranslateTransform.XProperty,
                    new DoubleAnimation(VanillaFilterTransform.X, pos.X, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
            }
            catch { }
        }

        /// <summary>
        /// Maps _currentVanillaFilter to its button. Null or any unlisted value, such as "beta",
        /// selects VFilterAll.
        /// </summary>
        private void SyncVanillaFilterPill(bool animate)
        {
            Button? target = (_currentVanillaFilter ?? "all") switch
            {
                "release" => VFilterRelease,
                "snapshot" => VFilterSnapshot,
                "old" => VFilterOld,
                "april" => VFilterApril,
                _ => VFilterAll
            };
            // If the matched button field is null, VFilterAll is used. AnimateVanillaFilterPill
            // still returns early if that one is null as well.
            AnimateVanillaFilterPill(target ?? VFilterAll, animate);
        }

        // ============ 通用药丸滑动（设置侧栏 / 版本分类 / 版本设置侧栏）============
        private static void SlideVerticalPill(Border pill, TranslateTransform transform,
                                              Button button, FrameworkElement host, bool animate = true)
        {
            // Vertical version of the pill slide, shared by three side bars: pill height follows
            // the button height and the Y offset follows its top in host coordinates. Because the
            // method is static, _animationsEnabled must be a static field. A null argument,
            // including a null returned by a Find* lookup, makes the call do nothing.
            if (pill == null || transform == null || button == null || host == null) return;
            try
            {
                Point pos = button.TranslatePoint(new Point(0, 0), host);
                double h = button.ActualHeight;
                // Zero height means the button is not laid out yet. The deferred call at the end
                // of BtnOpenVersionSettings_Click avoids hitting this case.
                if (h <= 0) return;
                if (!animate || !_animationsEnabled)
                {
                    pill.Height = h;
                    transform.Y = pos.Y;
                    return;
                }
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                pill.BeginAnimation(FrameworkElement.HeightProperty,
                    new DoubleAnimation(pill.ActualHeight, h, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
                transform.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(transform.Y, pos.Y, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });
            }
            catch { }
        }

        /// <summary>
        /// Maps a search-type tag to its category button. "vanilla" and any unlisted tag select
        /// DCatVanilla.
        /// </summary>
        private Button? FindDownloadCategoryButton(string tag) => tag switch
        {
            "mod" => DCatMod,
            "modpack" => DCatModpack,
            "resourcepack" => DCatResourcepack,
            "shader" => DCatShader,
            "datapack" => DCatDatapack,
            "world" => DCatWorld,
            "java" => DCatJava,
            _ => DCatVanilla
        };

        /// <summary>
        /// Tags other than the three listed, including "launch", select GTabLaunch.
        /// </summary>
        private Button? FindSettingsTabButton(string tag) => tag switch
        {
            "theme" => GTabTheme,
            "download" => GTabDownload,
            "update" => GTabUpdate,
            _ => GTabLaunch   // 其他 -> 启动
        };

        private void SyncDownloadCategoryPill(bool animate)
        {
            // _currentSearchType is read at call time, so set it before calling this to move the
            // pill to a new category.
            SlideVerticalPill(DCatPill, DCatPillTransform,
                FindDownloadCategoryButton(_currentSearchType), DCatHost, animate);
        }

        private void SyncSettingsTabPill(bool animate)
        {
            // Reads _currentSettingsTab in the same way, so update that field first.
            SlideVerticalPill(GTabPill, GTabPillTransform,
                FindSettingsTabButton(_currentSettingsTab), GTabHost, animate);
        }

        /// <summary>
        /// "overview" and any unlisted tag select VTabOverview.
        /// </summary>
        private Button? FindVersionTabButton(string tag) => tag switch
        {
            "settings" => VTabSettings,
            "mods" => VTabMods,
            "resourcepack" => VTabResourcepack,
            "shader" => VTabShader,
            "world" => VTabWorld,
            "server" => VTabServer,
            _ => VTabOverview
        };

        private void SyncVersionTabPill(bool animate)
        {
            // Reads _currentVersionTab, which BtnOpenVersionSettings_Click sets to "overview"
            // before it defers this call.
            SlideVerticalPill(VTabPill, VTabPillTransform,
                FindVersionTabButton(_currentVersionTab), VTabHost, animate);
        }

        // ============ 通用淡入内容 ============
        private static void FadeInContent(FrameworkElement element, double offsetY = 8)
        {
            // Entrance effect: the element is made transparent and moved offsetY pixels down, then
            // fades in over 160 ms while sliding up over 200 ms. With the default offset of 8, it
            // rises from Y=8 to Y=0.
            if (element == null) return;
            try
            {
                element.Opacity = 0;
                // An existing TranslateTransform is reused. Any other RenderTransform, such as a
                // ScaleTransform, is replaced by a new TranslateTransform.
                var t = element.RenderTransform as TranslateTransform;
                if (t == null)
                {
                    t = new TranslateTransform();
                    element.RenderTransform = t;
                }
                t.Y = offsetY;
                // With animations off, the starting state set above is undone right away, so the
                // element appears in its final place.
                if (!_animationsEnabled)
                {
                    element.Opacity = 1;
                    t.Y = 0;
                    return;
                }
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                element.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(160)) { EasingFunction = ease });
                t.BeginAnimation(TranslateTransform.YProperty,
                    new DoubleAnimation(offsetY, 0, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
            }
            catch { }
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>键盘快捷键：Ctrl+1~4 切换页面，F5 刷新，Esc 返回（在详情/版本设置页）。</summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // The bitwise test also matches Ctrl combined with other modifiers, so Ctrl+Shift+2
            // switches pages too.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                // Both arrays are indexed by the same number, so their order must stay the same:
                // launch, download, settings, more.
                Grid[] pages = { Page_Launch, Page_Download, Page_Settings, Page_More };
                Button[] nav = { BtnNavLaunch, BtnNavDownload, BtnNavSettings, BtnNavMore };
                if (e.Key >= Key.D1 && e.Key <= Key.D4)
                {
                    // The Key values D1 to D4 are consecutive, so subtraction gives 0 to 3. Ctrl+3
                    // gives i=2, which is Page_Settings and BtnNavSettings.
                    int i = e.Key - Key.D1;
                    ShowPage(pages[i], i);
                    AnimateNavIndicator(nav[i]);
                    // Index 3 is the More page, whose client detection text is refreshed whenever
                    // the page is entered this way.
                    if (i == 3) UpdateSocialDetection();
                    e.Handled = true;
                    return;
                }
            }
            // F5 is checked whether or not a modifier is held, so Ctrl+F5 also arrives here after
            // the Ctrl block is skipped.
            if (e.Key == Key.F5)
            {
                // The refresh depends on which page is visible and, on the download page, on
                // _currentSearchType. Any category not named here goes to LoadModrinthAsync. The
                // loaders are started without being awaited.
                if (Page_Download.IsVisible)
                {
                    if (_currentSearchType == "vanilla") LoadOnlineVersionsAsync(true);
                    else if (_currentSearchType == "java") LoadLocalJavaList();
                    else if (_currentSearchType == "world") LoadWorldList();
                    else LoadModrinthAsync();
                }
                else if (Page_Launch.IsVisible)
                {
                    RefreshLocalVersionsAsync();
                }
                else if (Page_More.IsVisible)
                {
                    UpdateSocialDetection();
                }
                // F5 is marked handled even when none of the three pages is visible.
                e.Handled = true;
                return;
            }
            // Escape is ignored while the name box has focus, so cancelling the name edit stays
            // with TxtUsername_KeyDown.
            if (e.Key == Key.Escape && Keyboard.FocusedElement != TxtUsername)
            {
                if (Page_ModDetail.IsVisible)
                {
                    // 在 Mod 详情页按 Esc 返回下载页
                    ShowPage(Page_Download, null);
                }
                else if (Page_VersionSettings.IsVisible)
                {
                    // Escape from the version settings page goes back to the launch page, matching
                    // BtnBackFromVersionSettings_Click.
                    ShowPage(Page_Launch, null);
                }
                else return;
                // This is reached only when one of the two detail pages handled Escape; on other
                // pages the early return leaves the key unhandled.
                e.Handled = true;
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>关闭时若游戏仍在运行给出确认。</summary>
        private void MainWindow_Closing(object? sender, CancelEventArgs e)
        {
            // A prompt appears only while a tracked process is still running. The Exited handler
            // set up in BtnLaunch_Click clears _gameProcess, which skips this prompt.
            if (_gameProcess != null && !_gameProcess.HasExited)
            {
                var r = MessageBox.Show("游戏正在运行，关闭启动器将终止游戏进程。确定关闭吗？",
                    "确认关闭", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Declining cancels the close. After confirming, a failed Kill is ignored and the
                // window still closes.
                if (r != MessageBoxResult.Yes) { e.Cancel = true; return; }
                try { _gameProcess.Kill(); } catch { }
            }
        }

        /// <summary>标题栏拖拽移动窗口。</summary>
        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // 只有直接点到标题栏空白处才触发拖拽；点到按钮或输入框不触发
            var source = e.OriginalSource as DependencyObject;
            // Walks from the clicked element up through its visual parents. Any Button or TextBox
            // on that path stops the drag, so those controls keep their own mouse handling.
            while (source != null)
            {
                if (source is Button || source is TextBox) return;
                source = VisualTreeHelper.GetParent(source);
            }
            // DragMove throws unless the left button is down, and this check guards against that.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>启用 DWM 圆角（Win11）。</summary>
        private void MainWindow_SourceInitialized(object? sender, EventArgs e)
        {
            // Older builds return early. A failing interop call is also caught and leaves the
            // default corners.
            if (Environment.OSVersion.Version.Build < 22000) return;
            try
            {
                // The native handle exists by the time SourceInitialized fires, which is why the
                // attribute is set in this event.
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                int preference = 2; // DWMWCP_ROUND
                DwmSetWindowAttribute(hwnd, 33, ref preference, sizeof(int)); // DWMWA_WINDOW_CORNER_PREFERENCE
            }
            catch { }
        }

        // ============ 登录相关（主界面右上角）============
        private async void BtnMicrosoftLogin_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SetStatus("正在打开微软登录窗口...");
                SetBusy(true);
                // A null session leaves the state unchanged; the finally still clears the busy
                // state.
                var session = await _launchService.LoginMicrosoftAsync();
                if (session != null)
                {
                    _session = session;
                    _config.IsMicrosoftLoggedIn = true;
                    _config.LastUsername = session.Username ?? "";
                    ConfigService.SaveGlobal(_config);
                    ApplySessionToUI();
                    SetStatus("登录成功：" + session.Username);
                    MessageBox.Show("微软账号登录成功：" + session.Username, "登录成功",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // 登录失败的常见原因：Token 损坏、缓存问题
                if (MessageBox.Show(
                    LaunchService.DescribeLoginException(ex) + "\n\n是否清除本地登录缓存后重新登录？",
                    "登录失败", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    // Retry path: the cache is cleared and the logged-out flag is saved before the
                    // second attempt, so a failed retry leaves the config logged out.
                    try
                    {
                        await _launchService.ClearMicrosoftAccountAsync();
                        _config.IsMicrosoftLoggedIn = false;
                        ConfigService.SaveGlobal(_config);
                        var session = await _launchService.LoginMicrosoftAsync();
                        if (session != null)
                        {
                            _session = session;
                            _config.IsMicrosoftLoggedIn = true;
                            _config.LastUsername = session.Username ?? "";
                            ConfigService.SaveGlobal(_config);
                            ApplySessionToUI();
                            SetStatus("登录成功：" + session.Username);
                            // Returning skips the failure status below; the finally block still
                            // calls SetBusy(false).
                            return;
                        }
                    }
                    catch (Exception ex2)
                    {
                        MessageBox.Show(LaunchService.DescribeLoginException(ex2),
                            "仍然登录失败", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                // Reached when the user declines the retry, when the retry throws, or when it
                // returns null.
                SetStatus("微软登录失败");
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>清除已保存的微软登录缓存，解决 Token 损坏登录失败的问题。</summary>
        private async void BtnClearMsCache_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("将清除本启动器保存的微软账号缓存（不会影响你的微软账号本身）。继续吗？",
                "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                await _launchService.ClearMicrosoftAccountAsync();
                // Only the stored flag is reset here; _session and the displayed name stay as they
                // are until the next login.
                _config.IsMicrosoftLoggedIn = false;
                ConfigService.SaveGlobal(_config);
                SetStatus("已清除微软登录缓存");
                MessageBox.Show("已清除微软登录缓存，请重新登录。", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("清除失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Switches to edit mode, prefilled and selected with the last saved name, so typing
        /// replaces it.
        /// </summary>
        private void BtnOfflineLogin_Click(object sender, RoutedEventArgs e)
        {
            // 切换到玩家名输入状态：隐藏昵称显示，显示输入框
            EditNameMode.Visibility = Visibility.Visible;
            DisplayNameMode.Visibility = Visibility.Collapsed;
            TxtUsername.Text = _config.LastUsername ?? "";
            TxtUsername.Focus();
            TxtUsername.SelectAll();
        }

        private void BtnConfirmName_Click(object sender, RoutedEventArgs e)
        {
            // The name is trimmed before use. Empty or whitespace-only input shows a prompt and
            // changes nothing.
            string name = TxtUsername.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("请输入有效的离线用户名", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // An offline session is created from the trimmed name. The logged-in flag becomes
            // false even if a Microsoft account was active.
            _session = CmlLib.Core.Auth.MSession.CreateOfflineSession(name);
            _config.IsMicrosoftLoggedIn = false;
            _config.LastUsername = name;
            ConfigService.SaveGlobal(_config);
            ApplySessionToUI();
        }

        private void TxtUsername_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter reuses the confirm handler and passes the KeyEventArgs on as its
                // RoutedEventArgs.
                BtnConfirmName_Click(sender, e);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // 取消编辑：恢复显示模式
                ApplySessionToUI();
                e.Handled = true;
            }
        }

        private void TxtSearchQuery_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { LoadModrinthAsync(); e.Handled = true; }
        }

        private void TxtVanillaSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) { ApplyOnlineVersionFilter(); e.Handled = true; }
        }

        private void DisplayNameMode_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Microsoft accounts cannot be renamed by clicking; the click does nothing for them.
            if (!_config.IsMicrosoftLoggedIn)
            {
                // 仅离线账号可以点击修改
                EditNameMode.Visibility = Visibility.Visible;
                DisplayNameMode.Visibility = Visibility.Collapsed;
                TxtUsername.Text = _config.LastUsername ?? "";
                TxtUsername.Focus();
                TxtUsername.SelectAll();
            }
        }

        /// <summary>
        /// Chooses between edit mode and display mode from _config, then loads a head avatar image
        /// by player name from a web image service.
        /// </summary>
        private void ApplySessionToUI()
        {
            // 未填写玩家名且未登录账号：显示玩家名输入框（避免直接启动崩溃）
            if (!_config.IsMicrosoftLoggedIn && string.IsNullOrWhiteSpace(_config.LastUsername))
            {
                EditNameMode.Visibility = Visibility.Visible;
                DisplayNameMode.Visibility = Visibility.Collapsed;
                TxtUsername.Text = "";
                try
                {
                    ImgAvatar.Source = new System.Windows.Media.Imaging.BitmapImage(
                        new Uri("https://minotar.net/helm/Steve/100.png"));
                }
                catch { }
                return;
            }
            // The session's username takes priority, and LastUsername is used when that is blank.
            string name = string.IsNullOrWhiteSpace(_session.Username) ? _config.LastUsername : _session.Username;
            DisplayNameMode.Text = name;
            EditNameMode.Visibility = Visibility.Collapsed;
            DisplayNameMode.Visibility = Visibility.Visible;
            // 头像
            try
            {
                // The name is URL-escaped so characters such as spaces stay inside one path
                // segment. Image or URI failures are ignored and leave the previous avatar.
                ImgAvatar.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("https://minotar.net/helm/" + Uri.EscapeDataString(name) + "/100.png"));
            }
            catch { }
        }

        // ============ 启动游戏 ============
        private async void BtnLaunch_Click(object sender, RoutedEventArgs e)
        {
            string? version = CmbLocalVersions.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(version)) { MessageBox.Show("未找到游戏版本，请先到「下载」页安装一个版本", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // Same condition as in ApplySessionToUI. The edit box is opened and the launch stops
            // until a name is confirmed.
            if (!_config.IsMicrosoftLoggedIn && string.IsNullOrWhiteSpace(_config.LastUsername))
            {
                EditNameMode.Visibility = Visibility.Visible;
                DisplayNameMode.Visibility = Visibility.Collapsed;
                TxtUsername.Text = "";
                TxtUsername.Focus();
                MessageBox.Show("请先在右上角输入玩家名，再启动游戏。", "还没有玩家名", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            bool isolated = IsVersionIsolated(version);
            VersionConfig vc = ConfigService.LoadVersion(_config.GamePath, version);
            // Per-version values apply only to isolated versions that set them. For example, an
            // isolated version with RamMb 4096 uses 4096, while RamMb 0 or a non-isolated version
            // uses GlobalRamMb. The Java path is chosen the same way.
            int ram = isolated && vc.RamMb > 0 ? vc.RamMb : _config.GlobalRamMb;
            string? javaPath = isolated && !string.IsNullOrWhiteSpace(vc.JavaPath) ? vc.JavaPath : _config.JavaPath;

            try
            {
                // The button is disabled to prevent a second launch; the finally block turns it
                // back on.
                BtnLaunch.IsEnabled = false;
                // When the version is not ready, LaunchAsync receives true as its third argument
                // and the status says required files are being checked.
                bool ready = _launchService.IsVersionReady(version);
                SetStatus(ready ? "正在启动 " + version + "..." : "正在检查 " + version + " 所需文件...");
                SetBusy(true);

                var option = LaunchService.BuildLaunchOption(
                    _session, ram, javaPath, BuildEffectiveJvmArgs(),
                    _config.WindowWidth, _config.WindowHeight, _config.FullScreen);
                // Isolated versions get their game directory under versions/<version> inside the
                // game path.
                if (isolated) option.GameDirectory = Path.Combine(_config.GamePath, "versions", version);
                var process = await _launchService.LaunchAsync(version, option, !ready);
                if (process == null)
                {
                    SetStatus("启动失败：未能创建游戏进程");
                    return;
                }

                // 进程尚未启动时再尝试启动，并检查返回值
                bool started;
                // Reading Id on a process that has not been started throws
                // InvalidOperationException, and that case calls Start here.
                try
                {
                    _ = process.Id; // 已启动的进程访问 Id 不会抛异常
                    started = true;
                }
                catch (InvalidOperationException)
                {
                    started = process.Start();
                }
                if (!started)
                {
                    SetStatus("启动失败：无法创建游戏进程");
                    return;
                }

                DateTime startedAt = DateTime.Now;
                _gameProcess = process;
                // Exited is raised only when EnableRaisingEvents is true. It fires off the UI
                // thread, so the handler runs its UI work through Dispatcher.Invoke.
                _gameProcess.EnableRaisingEvents = true;
                _gameProcess.Exited += (_, _) => Dispatcher.Invoke(() =>
                {
                    // code stays -1 if ExitCode cannot be read, which counts as nonzero below.
                    // Example: an exit after 3 s with code 1 shows the crash dialog, while an exit
                    // after 10 s, or any exit with code 0, only updates the status.
                    int code = -1;
                    try { code = process.ExitCode; } catch { }
                    // 启动后很快退出 = 真崩溃（Java 不匹配/缺依赖/内存不足等）
                    if ((DateTime.Now - startedAt).TotalSeconds < 8 && code != 0)
                    {
                        SetStatus($"游戏启动后立即退出（退出码 {code}）");
                        MessageBox.Show(
                            "游戏启动后立即退出。常见原因：\n" +
                            "· Java 版本与游戏不匹配（1.20.5+ 需要 Java 21）\n" +
                            "· 内存设置过小或过大\n" +
                            "· 使用了不兼容的 Mod\n\n" +
                            $"退出码：{code}", "启动失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                    else
                    {
                        SetStatus("游戏已退出（" + version + "）");
                    }
                    // Clearing the field lets MainWindow_Closing skip the running-game prompt.
                    _gameProcess = null;
                });

                SetStatus("正在启动 " + version + "...");
                // After 1.5 s the status becomes "started" only if the process is still alive;
                // otherwise the Exited handler's status stays. The button remains disabled during
                // this wait, because the finally block runs afterwards.
                await Task.Delay(1500);
                if (!process.HasExited)
                    SetStatus("游戏已启动（" + version + "）");
            }
            catch (Exception ex)
            {
                MessageBox.Show("启动失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                SetStatus("启动失败");
            }
            finally
            {
                BtnLaunch.IsEnabled = true;
                SetBusy(false);
            }
        }

        // ============ 版本管理页面 ============
        private void BtnOpenVersionSettings_Click(object sender, RoutedEventArgs e)
        {
            string? version = CmbLocalVersions.SelectedItem?.ToString();
            if (string.IsNullOrEmpty(version)) { MessageBox.Show("请先选择一个版本", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            _managingVersion = version;
            // 版本概览
            TxtVOverviewName.Text = version;
            try { ImgVersionIcon.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("https://minecraft.wiki/images/Grass_Block_JE8.png")); } catch { }
            // The version config is reloaded every time the page opens. Isolated maps to combo
            // index 0 and non-isolated to 1. The RAM slider shows the version's value, or the
            // global value when that is 0, capped at the slider maximum: 16384 with a maximum of
            // 8192 shows 8192.
            _versionConfig = ConfigService.LoadVersion(_config.GamePath, version);
            // 版本设置：隔离选项卡（0=隔离,1=不隔离）
            CmbVersionIsolation.SelectedIndex = _versionConfig.IsVersionIsolated ? 0 : 1;
            // 性能设置
            SliderVSettingsRam.Value = Math.Min(_versionConfig.RamMb > 0 ? _versionConfig.RamMb : _config.GlobalRamMb, (int)SliderVSettingsRam.Maximum);
            TxtVJavaPath.Text = _versionConfig.JavaPath;
            // 版本概览摘要
            TxtVOverviewDesc.Text = _versionConfig.Description;
            LoadVersionMods();
            ShowPage(Page_VersionSettings, null);
            // 每次进入版本设置都定位到"版本概览"
            SelectVersionTab("overview");
            _currentVersionTab = "overview";
            // Highlights the overview button among the seven version tab buttons so it matches the
            // selected tab.
            HighlightFilterText(VTabOverview, new[] { VTabOverview, VTabSettings, VTabMods, VTabResourcepack, VTabShader, VTabWorld, VTabServer });
            // The pill sync is deferred to Loaded priority so the newly shown page has been laid
            // out. Button heights are then nonzero, and the pill snaps without animation.
            Dispatcher.BeginInvoke(new Action(() => SyncVersionTabPill(false)),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void BtnBackFromVersionSettings_Click(object sender, RoutedEventArgs e) { ShowPage(Page_Launch, null); }

        private void BtnRefreshLocalVersions_Click(object sender, RoutedEventArgs e) { RefreshLocalVersionsAsync(); }

        private async Task RefreshLocalVersionsAsync()
        {
            // The whole body, including GetLocalVersions, runs on the UI thread through the
            // dispatcher.
            await Dispatcher.InvokeAsync(() =>
            {
                // The selection is captured before Clear, because clearing the items drops it. It
                // is restored only if that version is still installed.
                string? oldSelection = CmbLocalVersions.SelectedItem?.ToString();
                _installedVersionsCache.Clear();
                CmbLocalVersions.Items.Clear();
                string[] versions = _launchService.GetLocalVersions();
                foreach (string v in versions)
                {
                    CmbLocalVersions.Items.Add(v);
                    _installedVersionsCache.Add(v);
                }

                // 保持之前选中的版本
                if (!string.IsNullOrEmpty(oldSelection) && CmbLocalVersions.Items.Contains(oldSelection))
                    CmbLocalVersions.SelectedItem = oldSelection;

                // After the list and cache are rebuilt, the mod version filter and version
                // selector are refreshed. Each online version's IsInstalled is then recomputed by
                // name from the new cache.
                RebuildModGameVersionFilter();
                UpdateVersionSelector();
                SetStatus(versions.Length == 0 ? "未找到本地版本，请到「下载」页安装一个版本" : $"已加载 {versions.Length} 个本地版本");

                // 同步 _allOnlineVersions 中的安装状态
                foreach (var online in _allOnlineVersions)
                    online.IsInstalled = _installedVersionsCache.Contains(online.Name);
            });
        }
    }
}
