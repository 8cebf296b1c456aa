/*
 * Sets up the main launcher window and moves it between its pages. The constructor loads the saved
 * config into the controls and plays a splash overlay. When the splash ends, or at once if
 * animations are off, it starts loading the local and online version lists. Loading the window
 * fits it to the screen, places the navigation pill and may try a silent Microsoft sign-in.
 * ShowPage and the nav handlers share _currentPageIndex, which sets the slide direction of each
 * page change and tells ResyncNavPill which button the pill belongs under.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using JaldaVo.Controls;
using JaldaVo.Models;
using JaldaVo.Services;

namespace JaldaVo
{
    public partial class MainWindow : Window
    {
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        /// <summary>
        /// Each call builds a new client with a ten-minute timeout and a fixed User-Agent header
        /// sent on every request.
        /// </summary>
        private static HttpClient CreateDownloadClient() => new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10),
            DefaultRequestHeaders = { { "User-Agent", "DORLAVEX/1.0 (JaldaVo)" } }
        };

        private readonly LaunchService _launchService = new LaunchService();
        /// <summary>
        /// Starts as an offline session named "Steve". LoadGlobalConfig swaps it for the last used
        /// name, and a successful silent Microsoft login replaces it on load.
        /// </summary>
        private CmlLib.Core.Auth.MSession _session = CmlLib.Core.Auth.MSession.CreateOfflineSession("Steve");
        private AppConfig _config = new AppConfig();
        private Process? _gameProcess;
        private string _currentSearchType = "vanilla";
        private string _currentSettingsTab = "launch";
        private string _currentVersionTab = "overview";
        private string _managingVersion = "";
        /// <summary>
        /// Holds 0–3 for the four nav pages and 4 for the version-settings and mod-detail pages,
        /// matching PageIndex.
        /// </summary>
        private int _currentPageIndex;

        // Vanilla version list state
        private string _currentVanillaFilter = "all"; // all | release | snapshot | old | april
        private readonly List<OnlineVersionItem> _allOnlineVersions = new();
        private readonly HashSet<string> _installedVersionsCache = new();

        // Version settings & mod-detail state
        private VersionConfig _versionConfig = new VersionConfig();
        private string _subTabKind = "resourcepack";
        private int _modOffset, _modTotalHits;
        private bool _modLoading;
        private bool _modSearchPending, _modFiltersRelaxed;
        private bool _onlineLoading;
        private string _lastModQuery = "";
        private string _detectedLoader = "";
        private const string OwnerName = "示例作者";
        private bool _rebuildingModFilters;
        private UpdateInfo? _latestUpdate;

        public MainWindow()
        {
            InitializeComponent();
            // Memory detection must run before LoadGlobalConfig, because the saved RAM value is
            // clamped against the slider maximum set here.
            DetectSystemMemory();
            LoadGlobalConfig();
            ApplySessionToUI();
            // LoadGlobalConfig has already set _animationsEnabled, and this call reads it to
            // choose between the animated and the instant splash.
            PlaySplashAnimation();

            SourceInitialized += MainWindow_SourceInitialized;
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
            SizeChanged += (_, _) => ResyncNavPill();

            _launchService.FileProgressChanged += LaunchService_FileProgressChanged;
            // The event may be raised off the UI thread, so the status text is set through the
            // dispatcher. The message says the official source is unavailable and downloads have
            // switched to the BMCLAPI mirror.
            _launchService.MirrorFallbackActivated += (_, _) => Dispatcher.Invoke(() => SetStatus("官方下载源不可用，已自动切换到 BMCLAPI 镜像"));
        }

        private void PlaySplashAnimation()
        {
            // Skips the splash entirely but still starts both version loads, so the lists fill
            // just as they do after the animation.
            if (!_animationsEnabled)
            {
                SplashOverlay.Visibility = Visibility.Collapsed;
                _ = RefreshLocalVersionsAsync();
                _ = LoadOnlineVersionsAsync(false);
                return;
            }

            // Gentle sway so the launcher never looks frozen during the splash.
            if (SplashPickaxeRotate is not null)
            {
                // Swings from -22 to 26 degrees over 320 ms, then back, and repeats until the fade
                // completes.
                var sway = new DoubleAnimation(-22, 26, TimeSpan.FromMilliseconds(320))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                };
                SplashPickaxeRotate.BeginAnimation(RotateTransform.AngleProperty, sway);
            }

            // Hold for ~1.6s, then slide up + fade out (600ms), then reveal main content.
            var fadeAnim = new DoubleAnimation(toValue: 0, duration: TimeSpan.FromMilliseconds(600))
            {
                BeginTime = TimeSpan.FromMilliseconds(1600)
            };
            // Moves the content 20 units upward into place, from a top margin of 20 and a bottom
            // margin of -20 down to zero. It runs in step with the fade.
            var slideAnim = new ThicknessAnimation
            {
                From = new Thickness(0, 20, 0, -20),
                To = new Thickness(0),
                Duration = TimeSpan.FromMilliseconds(600),
                BeginTime = TimeSpan.FromMilliseconds(1600)
            };

            // Fires after 1600 + 600 = 2200 ms. Passing null at the next lines stops the endless
            // sway before the version loads start, without awaiting them.
            fadeAnim.Completed += (_, _) =>
            {
                SplashOverlay.Visibility = Visibility.Collapsed;
                SplashPickaxeRotate?.BeginAnimation(RotateTransform.AngleProperty, null);
                _ = RefreshLocalVersionsAsync();
                _ = LoadOnlineVersionsAsync(false);
            };

            SplashOverlay.BeginAnimation(OpacityProperty, fadeAnim);
            MainContentArea.BeginAnimation(MarginProperty, slideAnim);
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs memory detection again, which resets both RAM slider maximums and the memory
            // text.
            DetectSystemMemory();
            ThemeService.ApplyFromConfig(_config);
            WindowState = WindowState.Normal;

            var workArea = SystemParameters.WorkArea;
            // Example: a work area 1920 wide shrinks any width above 1766.4 to 1728, but never
            // below MinWidth. A work area 1040 high shrinks any height above 936 to 894.4.
            if (Width > workArea.Width * 0.92) Width = Math.Max(MinWidth, workArea.Width * 0.90);
            if (Height > workArea.Height * 0.90) Height = Math.Max(MinHeight, workArea.Height * 0.86);

            // Runs at Loaded priority, so the buttons are measured before the pills are placed.
            // Both are placed without animation.
            Dispatcher.BeginInvoke(() =>
            {
                AnimateNavIndicator(BtnNavLaunch, animate: false);
                SyncVanillaFilterPill(animate: false);
            }, DispatcherPriority.Loaded);

            // Tries only if the config records an earlier Microsoft login. A null result or any
            // exception leaves the current session unchanged.
            if (_config.IsMicrosoftLoggedIn)
            {
                try
                {
                    var s = await _launchService.TrySilentMicrosoftLoginAsync();
                    if (s != null)
                    {
                        _session = s;
                        ApplySessionToUI();
                    }
                }
                catch { }
            }
        }

        private void DetectSystemMemory()
        {
            var (totalMb, recommendedMaxMb) = MemoryDetector.Detect();
            // A total of zero or less is treated as detection failure. The sliders keep their
            // existing maximums, and the text says defaults are used.
            if (totalMb > 0)
            {
                SliderGlobalRam.Maximum = recommendedMaxMb;
                SliderVSettingsRam.Maximum = recommendedMaxMb;
                TxtGlobalMemoryInfo.Text = $"系统总内存：{totalMb} MB\u3000|\u3000建议上限：{recommendedMaxMb} MB";
            }
            else
            {
                TxtGlobalMemoryInfo.Text = "无法检测系统内存，使用默认设置";
            }
        }

        private void LoadGlobalConfig()
        {
            _config = ConfigService.LoadGlobal();

            TxtGlobalGamePath.Text = _config.GamePath;
            TxtGlobalJavaPath.Text = _config.JavaPath;
            TxtModsPath.Text = _config.ModsPath;
            TxtJvmArgs.Text = _config.JvmArguments;
            TxtWindowWidth.Text = _config.WindowWidth.ToString();
            TxtWindowHeight.Text = _config.WindowHeight.ToString();
            ChkFullScreen.IsChecked = _config.FullScreen;
            // "g1" maps to index 1, "zgc" to 2 and anything else to 0. SaveGlobalConfig reads back
            // the selected item's Tag, so the item order must match this mapping.
            CmbGcMode.SelectedIndex = _config.GcMode switch { "g1" => 1, "zgc" => 2, _ => 0 };
            CmbGlobalIsolation.SelectedIndex = _config.IsolateAllVersions ? 1 : 0;

            // Example: a saved 16384 MB with a slider maximum of 8192 shows 8192.
            SliderGlobalRam.Value = Math.Min(_config.GlobalRamMb, (int)SliderGlobalRam.Maximum);
            SliderThreads.Value = _config.MaxDownloadThreads;
            // The thread count label is set by hand here, since loading the value does not update
            // it.
            TxtThreadsValue.Text = ((int)SliderThreads.Value).ToString();
            // Any source other than "bmclapi" selects the first entry.
            CmbDownloadSource.SelectedIndex = _config.DownloadSource == "bmclapi" ? 1 : 0;

            ChkEnableAnimations.IsChecked = _config.EnableAnimations;
            _animationsEnabled = _config.EnableAnimations;
            PickaxeLoader.AnimationsEnabled = _animationsEnabled;
            TxtCurrentVersion.Text = "v1.0.0";
            TxtAboutVersion.Text = "版本 v1.0.0";
            TxtUpdateSource.Text = _config.UpdateSource;
            // The launch service gets the game path, source and thread count at load.
            // SaveGlobalConfig passes them again after every save.
            _launchService.Configure(_config.GamePath, _config.DownloadSource, _config.MaxDownloadThreads);
            ThemeService.ApplyFromConfig(_config);

            // Selects the sort item whose Tag equals the saved value. If nothing matches,
            // including an empty value, the first item is used.
            foreach (ComboBoxItem item in CmbModSort.Items.OfType<ComboBoxItem>())
            {
                if ((item.Tag?.ToString() ?? "") == _config.ModSort)
                {
                    CmbModSort.SelectedItem = item;
                    break;
                }
            }
            if (CmbModSort.SelectedIndex < 0) CmbModSort.SelectedIndex = 0;

            // A blank saved name keeps the default offline session. Otherwise the offline session
            // is recreated only when the name differs.
            if (!string.IsNullOrWhiteSpace(_config.LastUsername) && _session.Username != _config.LastUsername)
            {
                _session = CmlLib.Core.Auth.MSession.CreateOfflineSession(_config.LastUsername);
                ApplySessionToUI();
            }
        }

        private void SaveGlobalConfig()
        {
            // A blank game path falls back to the default path rather than being saved empty.
            _config.GamePath = string.IsNullOrWhiteSpace(TxtGlobalGamePath.Text) ? ConfigService.DefaultGamePath() : TxtGlobalGamePath.Text.Trim();
            _config.JavaPath = TxtGlobalJavaPath.Text.Trim();
            _config.ModsPath = TxtModsPath.Text.Trim();
            _config.JvmArguments = TxtJvmArgs.Text.Trim();
            // Values that are not numbers or are too small fall back to defaults. For example,
            // "300" for width becomes 854, and a height below 240 becomes 480.
            _config.WindowWidth = int.TryParse(TxtWindowWidth.Text.Trim(), out var w) && w >= 320 ? w : 854;
            _config.WindowHeight = int.TryParse(TxtWindowHeight.Text.Trim(), out var h) && h >= 240 ? h : 480;
            _config.FullScreen = ChkFullScreen.IsChecked == true;
            _config.GcMode = (CmbGcMode.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "auto";
            // Isolation is on only when the selected item's Tag is "all". No selection means off.
            _config.IsolateAllVersions = (CmbGlobalIsolation.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "all";
            _config.GlobalRamMb = (int)SliderGlobalRam.Value;
            _config.MaxDownloadThreads = (int)SliderThreads.Value;
            _config.DownloadSource = (CmbDownloadSource.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "official";
            _config.ModSort = (CmbModSort.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "relevance";
            _config.EnableAnimations = ChkEnableAnimations.IsChecked == true;
            _animationsEnabled = _config.EnableAnimations;
            PickaxeLoader.AnimationsEnabled = _animationsEnabled;
            // Saves the current session's name, so the next start recreates an offline session
            // with it.
            _config.LastUsername = _session.Username ?? "";
            ConfigService.SaveGlobal(_config);
            _launchService.Configure(_config.GamePath, _config.DownloadSource, _config.MaxDownloadThreads);
        }

        private void ShowPage(FrameworkElement page, int? pageIndex = null)
        {
            // Every page is collapsed first, so exactly one of the six is visible after the call.
            Page_Launch.Visibility = Visibility.Collapsed;
            Page_Download.Visibility = Visibility.Collapsed;
            Page_Settings.Visibility = Visibility.Collapsed;
            Page_More.Visibility = Visibility.Collapsed;
            Page_VersionSettings.Visibility = Visibility.Collapsed;
            Page_ModDetail.Visibility = Visibility.Collapsed;
            page.Visibility = Visibility.Visible;

            int next = pageIndex ?? PageIndex(page);
            // Example: going from index 3 to 1 gives -1, so the page slides in from X = -55.
            // Staying on the same index counts as forward.
            int dir = next >= _currentPageIndex ? 1 : -1;
            _currentPageIndex = next;

            // Page transition: fade + subtle horizontal slide (direction follows nav order).
            page.Opacity = 0;
            // Reuses the page's TranslateTransform if it has one. Any other render transform is
            // replaced.
            var tr = page.RenderTransform as TranslateTransform;
            if (tr == null)
            {
                tr = new TranslateTransform();
                page.RenderTransform = tr;
            }
            tr.Y = 0;
            tr.X = 55 * dir;
            // With animations off, opacity and offset are reset at once, so the page appears
            // without a transition.
            if (!_animationsEnabled)
            {
                page.Opacity = 1;
                tr.X = 0;
                return;
            }
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // Opacity takes 200 ms and the slide takes 260 ms, both easing out.
            page.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
            tr.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(55 * dir, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });
        }

        private int PageIndex(FrameworkElement page)
        {
            if (page == Page_Launch) return 0;
            if (page == Page_Download) return 1;
            if (page == Page_Settings) return 2;
            if (page == Page_More) return 3;
            // Both non-nav pages share 4. Moving between them slides forward, and returning to any
            // nav page slides backward.
            return 4; // version settings / mod detail (non-nav page)
        }

        private void Nav_Launch_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(Page_Launch, 0);
            AnimateNavIndicator(BtnNavLaunch, animate: true);
        }

        private void Nav_Download_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(Page_Download, 1);
            // Moves the pill, then re-syncs the vanilla filter and download category pills after
            // layout, because their sizes change once the page is visible.
            AnimateNavIndicator(BtnNavDownload, animate: true);
            // Re-measure pills after layout
            Dispatcher.BeginInvoke(() => { SyncVanillaFilterPill(false); SyncDownloadCategoryPill(false); }, DispatcherPriority.Loaded);
        }

        private void Nav_Settings_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(Page_Settings, 2);
            AnimateNavIndicator(BtnNavSettings, animate: true);
            // The settings tab pill can only be measured once the page is shown, so it is synced
            // at Loaded priority without animation.
            Dispatcher.BeginInvoke(() => SyncSettingsTabPill(animate: false), DispatcherPriority.Loaded);
        }

        private void Nav_More_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(Page_More, 3);
            AnimateNavIndicator(BtnNavMore, animate: true);
            // Refreshes the social detection each time the page opens, before its content fades
            // in.
            UpdateSocialDetection();
            FadeInContent(Page_More, 10);
        }

        private void ResyncNavPill()
        {
            // Index 4 has no nav button, so the pill stays where it is while a version-settings or
            // mod-detail page is shown.
            Button? current = _currentPageIndex switch
            {
                0 => BtnNavLaunch,
                1 => BtnNavDownload,
                2 => BtnNavSettings,
                3 => BtnNavMore,
                _ => null
            };
            if (current != null) AnimateNavIndicator(current, animate: false);
        }

        /// <summary>点击“回到首页”：弹出菜单，而不是页面跳转。</summary>
        private void BtnJumpHome_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing for a sender that is not a Button or that has no context menu.
            // Otherwise the menu opens directly below the button.
            if (sender is not Button btn || btn.ContextMenu == null) return;
            btn.ContextMenu.PlacementTarget = btn;
            btn.ContextMenu.Placement = PlacementMode.Bottom;
            btn.ContextMenu.IsOpen = true;
        }
    }
}
