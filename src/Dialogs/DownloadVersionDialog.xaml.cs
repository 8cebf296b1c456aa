/*
 * Shows a dialog that installs one game version, optionally with a loader, into a folder the user
 * chooses, and reports download progress. Choosing Forge or NeoForge fetches that loader's version
 * list for the game version. Start validates the inputs and, if no Java is found for those two
 * loaders, can download Java first. It then hands everything to
 * LaunchService.InstallVersionToAsync. The _running, _completed and _cts fields are shared by the
 * start, cancel, close and closing handlers. Callers read Completed and InstalledVersionName after
 * the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace JaldaVo.Dialogs
{
    public partial class DownloadVersionDialog : Window
    {
        /// <summary>
        /// Performs the actual install; it is passed in by the caller and only used here.
        /// </summary>
        private readonly Services.LaunchService _service;
        private readonly string _version;
        private readonly int _threads;
        /// <summary>
        /// Not readonly because EnsureJavaAsync replaces it with the downloaded Java's path before
        /// the install call reads it.
        /// </summary>
        private string _javaPath;
        /// <summary>
        /// Exists only while BtnStart_Click runs an install. It is created there and disposed and
        /// nulled in that method's finally, so the cancel paths use null-conditional calls.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cts;
        /// <summary>
        /// Blocks a second Start while work runs. It also makes Cancel and Close cancel the work
        /// instead of closing the window.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Set once an install succeeds and never cleared. From then on, Start acts as a finish
        /// button and the dialog closes with DialogResult true.
        /// </summary>
        private bool _completed;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        public bool Completed => _completed;
        public string InstallDir => TxtInstallDir.Text.Trim();
        /// <summary>
        /// Falls back to "vanilla" when nothing is selected or the item has no Tag.
        /// </summary>
        public string SelectedLoader => (CmbLoader.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "vanilla";
        /// <summary>
        /// Items are plain strings, including status placeholders, so this can return placeholder
        /// text. BtnStart_Click therefore also checks whether the combo is enabled.
        /// </summary>
        public string SelectedLoaderVersion => CmbLoaderVersion?.SelectedItem as string ?? "";
        /// <summary>
        /// Stays empty until an install succeeds.
        /// </summary>
        public string InstalledVersionName { get; private set; } = string.Empty;

        public DownloadVersionDialog(Window owner, string version, string defaultDir, string defaultSource, int threads,
            Services.LaunchService service, string javaPath)
        {
            InitializeComponent();
            Owner = owner;
            _version = version;
            // Keeps the thread count within 1..128; for example, 0 becomes 1 and 500 becomes 128.
            _threads = Math.Clamp(threads, 1, 128);
            _service = service;
            _javaPath = javaPath ?? "";

            TxtVersion.Text = version;
            TxtInstallDir.Text = defaultDir;

            // Selects the source item whose Tag equals defaultSource.
            foreach (ComboBoxItem ci in CmbSource.Items.OfType<ComboBoxItem>())
            {
                if ((ci.Tag?.ToString() ?? "") == defaultSource)
                {
                    CmbSource.SelectedItem = ci;
                    break;
                }
            }
            // No Tag matched, so the index is still -1 and the first source is used.
            if (CmbSource.SelectedIndex < 0) CmbSource.SelectedIndex = 0;

            Closing += OnClosing;
            // Waits for SourceInitialized because the native window handle exists from that point.
            SourceInitialized += (_, _) => ApplyRoundedCorners();
            Loaded += delegate
            {
                // Fades the window in from transparent over 200 ms.
                Opacity = 0;
                BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                });
            };
        }

        private void ApplyRoundedCorners()
        {
            // Skips the DWM call on OS builds below 22000. Any interop exception is swallowed so
            // the dialog still opens.
            if (Environment.OSVersion.Version.Build < 22000) return;
            try
            {
                nint hwnd = new WindowInteropHelper(this).Handle;
                int value = 2;
                DwmSetWindowAttribute(hwnd, 33, ref value, sizeof(int));
            }
            catch { }
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = "选择游戏安装目录",
                InitialDirectory = Directory.Exists(TxtInstallDir.Text) ? TxtInstallDir.Text : ""
            };
            if (dlg.ShowDialog(this) == true) TxtInstallDir.Text = dlg.FolderName;
        }

        private void CmbLoader_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This handler can run while the XAML is still loading, before these named elements
            // are assigned.
            if (HintBox == null || TxtHint == null) return;
            string loader = SelectedLoader;
            TxtHint.Text = loader switch
            {
                "fabric" => "Fabric 会自动安装最新版；需要 Java 17 以上。",
                "quilt" => "Quilt 会自动安装；部分旧版本可能没有可用的 Quilt 安装包。",
                "forge" => "Forge 会自动安装（使用官方安装器）；旧版本需要 Java 8，新版本需要 Java 17+。",
                "neoforge" => "NeoForge 会自动安装（使用官方安装器）；仅支持 1.20.2 及以上版本。",
                _ => ""
            };
            HintBox.Visibility = string.IsNullOrEmpty(TxtHint.Text) ? Visibility.Collapsed : Visibility.Visible;
            // Started without awaiting; LoadLoaderVersionsAsync catches its own exceptions.
            _ = LoadLoaderVersionsAsync(loader);
        }

        private async Task LoadLoaderVersionsAsync(string loader)
        {
            if (CmbLoaderVersion == null || LoaderVersionPanel == null) return;

            CmbLoaderVersion.Items.Clear();
            // Only Forge and NeoForge have a version list here, so other loaders hide the panel
            // and leave the combo empty.
            if (loader != "forge" && loader != "neoforge")
            {
                LoaderVersionPanel.Visibility = Visibility.Collapsed;
                LoaderFetchBusy.Visibility = Visibility.Collapsed;
                return;
            }

            LoaderVersionPanel.Visibility = Visibility.Visible;
            LoaderFetchBusy.Visibility = Visibility.Visible;
            // The disabled combo holding a placeholder makes BtnStart_Click refuse to start until
            // real versions arrive.
            CmbLoaderVersion.IsEnabled = false;
            CmbLoaderVersion.Items.Add("正在获取版本列表...");
            CmbLoaderVersion.SelectedIndex = 0;

            try
            {
                // The mirror flag reflects the source selected when the fetch begins and is passed
                // only to the Forge query.
                bool mirror = (CmbSource.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "bmclapi";
                List<string> list = loader == "forge"
                    ? await Services.LoaderService.GetForgeVersionsAsync(_version, mirror).ConfigureAwait(true)
                    : await Services.LoaderService.GetNeoForgeVersionsAsync(_version).ConfigureAwait(true);
                // Discards a stale result. For example, if the user picks forge and then fabric
                // before the forge list returns, SelectedLoader is now "fabric", so the combo is
                // left alone.
                if (SelectedLoader != loader) return;

                CmbLoaderVersion.Items.Clear();
                // With no versions, a message is shown in place of a version and the combo stays
                // disabled, so Start is blocked.
                if (list.Count == 0)
                {
                    CmbLoaderVersion.Items.Add((loader == "neoforge" && _version == "1.20.1") ? "1.20.1 无 NeoForge，请改用 Forge" : "没有可用的版本");
                    CmbLoaderVersion.SelectedIndex = 0;
                    TxtHint.Text = loader == "neoforge" && _version == "1.20.1"
                        ? "NeoForge 从 1.20.2 才开始提供，1.20.1 请选择 Forge。"
                        : $"没有查询到 {_version} 可用的 {loader} 版本，可能尚未发布。";
                    HintBox.Visibility = Visibility.Visible;
                    return;
                }

                // The first returned entry is preselected, and the hint names it along with the
                // total count.
                foreach (string v in list) CmbLoaderVersion.Items.Add(v);
                CmbLoaderVersion.SelectedIndex = 0;
                CmbLoaderVersion.IsEnabled = true;
                TxtHint.Text = $"将自动安装 {loader} {list[0]}（共 {list.Count} 个版本可选）";
                HintBox.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                // The stale check also applies on failure. Otherwise the error text replaces the
                // list and the combo stays disabled.
                if (SelectedLoader != loader) return;
                CmbLoaderVersion.Items.Clear();
                CmbLoaderVersion.Items.Add("获取失败，点此重试");
                CmbLoaderVersion.SelectedIndex = 0;
                TxtHint.Text = "获取加载器版本失败：" + ex.Message;
                HintBox.Visibility = Visibility.Visible;
            }
            finally
            {
                // Runs even after an early stale return, so the busy indicator never stays
                // visible.
                LoaderFetchBusy.Visibility = Visibility.Collapsed;
            }
        }

        private async void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            // After a successful install this button closes the dialog and reports success.
            if (_completed)
            {
                DialogResult = true;
                Close();
                return;
            }

            string dir = TxtInstallDir.Text.Trim();
            if (string.IsNullOrWhiteSpace(dir)) { MessageBox.Show(this, "请填写安装目录", "提示", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            string source = (CmbSource.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "official";
            string loader = SelectedLoader;
            // Forge and NeoForge need a real version, which exists only when the combo is enabled,
            // because every placeholder leaves it disabled.
            if ((loader == "forge" || loader == "neoforge") && (string.IsNullOrWhiteSpace(SelectedLoaderVersion) || !CmbLoaderVersion.IsEnabled))
            {
                MessageBox.Show(this, "请先选择加载器版本（或等待版本列表加载完成）", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // CreateDirectory also creates missing parent folders and does nothing if the folder
            // already exists. On failure nothing has been locked yet, so returning is enough.
            try { Directory.CreateDirectory(dir); } catch (Exception ex) { MessageBox.Show(this, "无法创建安装目录：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error); return; }

            // The UI stays locked from here until the finally block below resets it.
            _cts = new System.Threading.CancellationTokenSource();
            _running = true;
            BtnStart.IsEnabled = false;
            CmbLoader.IsEnabled = false;
            CmbLoaderVersion.IsEnabled = false;
            BtnCancel.Content = "停止下载";
            TxtStatus.Text = "正在获取版本信息...";
            TxtDetail.Text = "";
            PbProgress.IsIndeterminate = true;
            StartLoaderAnimation();

            // Progress<T> is created on the UI thread, so its callbacks run there and can touch
            // the controls directly.
            var progress = new Progress<CmlLib.Core.Installers.InstallerProgressChangedEventArgs>(ev =>
            {
                if (ev.TotalTasks > 0)
                {
                    PbProgress.IsIndeterminate = false;
                    PbProgress.Maximum = ev.TotalTasks;
                    // Clamps overshoot; for example, a report of 105 of 100 tasks shows 100.
                    PbProgress.Value = Math.Min(ev.ProgressedTasks, ev.TotalTasks);
                    TxtStatus.Text = "正在下载：" + ev.Name;
                    TxtDetail.Text = $"{ev.ProgressedTasks} / {ev.TotalTasks} 个文件";
                }
                else
                {
                    PbProgress.IsIndeterminate = true;
                    TxtStatus.Text = "正在下载：" + ev.Name;
                    TxtDetail.Text = "";
                }
            });
            // Receives text lines from the loader installer and shows each as the status, with an
            // indeterminate bar.
            var installerLog = new Progress<string>(text =>
            {
                PbProgress.IsIndeterminate = true;
                TxtStatus.Text = text;
                TxtDetail.Text = "";
            });

            try
            {
                // Java is checked only for Forge and NeoForge. If the user declines or the
                // download fails, the return still passes through finally, which offers a retry.
                if ((loader == "forge" || loader == "neoforge") && Services.JavaLocator.Find(_javaPath) == null)
                {
                    if (!await EnsureJavaAsync().ConfigureAwait(true)) return;
                }

                string installedName = await _service.InstallVersionToAsync(
                    _version, dir, source, _threads, loader, SelectedLoaderVersion, _javaPath,
                    progress, installerLog, _cts.Token).ConfigureAwait(true);

                // A blank returned name falls back to the requested version string.
                InstalledVersionName = string.IsNullOrWhiteSpace(installedName) ? _version : installedName;
                _completed = true;
                PbProgress.IsIndeterminate = false;
                PbProgress.Maximum = 100;
                PbProgress.Value = 100;
                TxtDetail.Text = "";
                TxtStatus.Text = loader == "vanilla" ? $"{_version} 下载完成" : $"{loader} 安装完成：{InstalledVersionName}";
                BtnStart.Content = "完成";
                BtnStart.IsEnabled = true;
                BtnCancel.Content = "关闭";
            }
            catch (OperationCanceledException)
            {
                // Cancellation only sets the status; the finally block turns Start into a retry
                // button.
                TxtStatus.Text = "已取消下载";
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "下载失败";
                MessageBox.Show(this, "下载失败：" + ex.Message + "\n\n如果网络不稳定，可把下载源切换为 BMCLAPI 镜像后重试。", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs for success, cancel, failure and the Java early return alike. Only an
                // incomplete run relabels Start as retry.
                _running = false;
                StopLoaderAnimation();
                PbProgress.IsIndeterminate = false;
                CmbLoader.IsEnabled = true;
                CmbLoaderVersion.IsEnabled = true;
                BtnCancel.IsEnabled = true;
                if (!_completed)
                {
                    BtnStart.Content = "重试";
                    BtnStart.IsEnabled = true;
                    BtnCancel.Content = "取消";
                }
                _cts?.Dispose();
                _cts = null;
            }
        }

        private void StartLoaderAnimation()
        {
            AnimPanel.Visibility = Visibility.Visible;
            // Swings the pickaxe from -22 to 26 degrees over 320 ms, reversing and repeating until
            // stopped.
            var animation = new DoubleAnimation(-22, 26, TimeSpan.FromMilliseconds(320))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new QuadraticEase
                {
                    EasingMode = EasingMode.EaseInOut
                }
            };
            AnimPickaxeRotate.BeginAnimation(RotateTransform.AngleProperty, animation);
        }

        private void StopLoaderAnimation()
        {
            // Passing null removes the running animation from the property.
            AnimPickaxeRotate.BeginAnimation(RotateTransform.AngleProperty, null);
            AnimPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Returns true only once Java is installed and _javaPath points to it. Declining the
        /// prompt returns false without changing the UI.
        /// </summary>
        private async Task<bool> EnsureJavaAsync()
        {
            if (MessageBox.Show(this,
                    "安装 Forge / NeoForge 需要 Java，但没有检测到可用的 Java。\n\n是否现在自动下载并配置 Java 21？（约 200MB）",
                    "需要 Java", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }

            _running = true;
            BtnStart.IsEnabled = false;
            PbProgress.IsIndeterminate = true;
            try
            {
                await Services.JavaInstaller.InstallAsync((downloaded, total) =>
                {
                    // Marshals each report onto the UI thread with Dispatcher.Invoke before
                    // touching the controls.
                    Dispatcher.Invoke(() =>
                    {
                        if (total > 0)
                        {
                            PbProgress.IsIndeterminate = false;
                            PbProgress.Maximum = total;
                            PbProgress.Value = Math.Min(downloaded, total);
                            // Uses integer division into whole megabytes; for example, 157286400
                            // bytes shows as 150 MB.
                            TxtStatus.Text = $"正在下载 Java 21：{downloaded / 1024 / 1024} MB / {total / 1024 / 1024} MB";
                        }
                        else
                        {
                            PbProgress.IsIndeterminate = true;
                            TxtStatus.Text = "正在下载 Java 21...";
                        }
                    });
                }, _cts?.Token ?? System.Threading.CancellationToken.None).ConfigureAwait(true);

                _javaPath = Services.JavaInstaller.DefaultJavaPath;
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Java 下载失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            finally
            {
                PbProgress.IsIndeterminate = false;
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // While work runs, the button only requests cancellation and stays disabled until
            // BtnStart_Click's finally re-enables it.
            if (_running)
            {
                BtnCancel.IsEnabled = false;
                TxtStatus.Text = "正在取消...";
                _cts?.Cancel();
            }
            else
            {
                // When idle, the dialog closes and reports whether an install finished.
                DialogResult = _completed;
                Close();
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            if (_running)
            {
                // Cancellation is only requested, not awaited, before the window closes.
                if (MessageBox.Show(this, "正在下载，确定要取消并关闭吗？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                _cts?.Cancel();
            }
            DialogResult = _completed;
            Close();
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Skips the prompt once cancellation is requested. After BtnClose_Click has confirmed
            // and cancelled, Close reaches here with IsCancellationRequested true, so the user is
            // not asked twice.
            if (_running && _cts?.IsCancellationRequested != true)
            {
                if (MessageBox.Show(this, "正在下载，确定要取消并关闭吗？", "确认", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                _cts?.Cancel();
            }
        }
    }
}
