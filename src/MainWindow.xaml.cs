/*
 * Runs the window where the user picks a receiver address and a capture source, then starts or
 * stops a single cast session. Devices reported by the discovery listener fill the device list,
 * and choosing one copies its address into the host box. The source list is rebuilt from the
 * display and window catalogs whenever the mode changes or the drop-down opens, and the
 * _refreshing flag stops those rebuilds from re-entering the selection handlers. Start_Click
 * parses the host and port, reads the source rectangle, creates the session and turns the button
 * into a stop button. StopSession undoes this on a second click, when the session reports it has
 * stopped, and on close. An update check runs once on load and again on demand before any
 * download.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CastScreen.Windows;

public partial class MainWindow : Window
{
    // 下拉项的显示文本和真正的投屏源分开存放。
    private sealed record SourceItem(string Text, object Value)
    {
        public override string ToString() => Text;
    }
    private CastSession? _session;
    private readonly DiscoveryListener _discovery = new();
    /// <summary>
    /// Keyed by address, so a device announced again is not listed twice.
    /// </summary>
    private readonly Dictionary<string, DiscoveryListener.Device> _devices = new();
    /// <summary>
    /// Set while RefreshSources rebuilds the list, so that the selection events its own Clear and
    /// SelectedIndex changes raise are ignored.
    /// </summary>
    private bool _refreshing;
    private List<DisplayInfo> _displays = new();
    private List<WindowInfo> _windows = new();
    private WindowsUpdateInfo? _availableUpdate;
    /// <summary>
    /// Guards CheckForUpdatesAsync so that the load-time check and a button click cannot overlap.
    /// </summary>
    private bool _checkingUpdate;

    public MainWindow()
    {
        InitializeComponent();
        TitleText.Text = "CastScreen v" + WindowsUpdater.CurrentVersion;
        UpdateButton.Content = "v" + WindowsUpdater.CurrentVersion + " · 检查更新";
        var args = Environment.GetCommandLineArgs();
        if (args.Contains("--extend")) ExtendRadio.IsChecked = true;      // 兼容：旧快捷方式 / 脚本传参
        if (args.Contains("--window")) WindowRadio.IsChecked = true;
        // This handler is attached before the --selftest and --auto ones. RefreshSources runs
        // synchronously before the first await, so those handlers see a filled source list.
        Loaded += async (_, _) => { RefreshSources(); await CheckForUpdatesAsync(false); };
        // 自检：枚举屏幕和窗口，把结果写入 selftest.txt 后退出。
        if (args.Contains("--selftest")) Loaded += (_, _) => RunSelfTest();
        // --auto：启动后直接开始投屏，不用再手点"开始投屏"。
        if (args.Contains("--auto")) Loaded += (_, _) => Start_Click(this, new RoutedEventArgs());
        // The handlers are attached before Start, so events raised once listening begins already
        // reach this window.
        _discovery.DeviceFound += OnDeviceFound;
        _discovery.Log += AppendLog;
        _discovery.Start();
    }

    /// <summary>
    /// Mirror is the fallback when neither of the other two radios is checked.
    /// </summary>
    private CastMode CurrentMode =>
        ExtendRadio.IsChecked == true ? CastMode.Extend :
        WindowRadio.IsChecked == true ? CastMode.Window : CastMode.Mirror;

    private void OnDeviceFound(DiscoveryListener.Device device)
    {
        // Marshals onto the UI thread before touching _devices and the combo box, because both
        // belong to that thread.
        Dispatcher.Invoke(() =>
        {
            if (_devices.ContainsKey(device.Address)) return;
            _devices[device.Address] = device;
            DeviceBox.Items.Add($"{device.Name}   {device.Address}   {device.PanelW}x{device.PanelH}");
            DeviceBox.Visibility = Visibility.Visible;
            DeviceLabel.Visibility = Visibility.Visible;
        });
    }

    private void Device_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (DeviceBox.SelectedIndex < 0) return;
        if (DeviceBox.Items[DeviceBox.SelectedIndex] is not string item) return;
        // The list holds plain strings, so the device is found again by the row's address field,
        // the second from the end.
        var device = _devices.Values.FirstOrDefault(d => item.Split("   ")[^2] == d.Address);
        if (device != null) HostBox.Text = device.Address;
    }

    private void Mode_Changed(object sender, RoutedEventArgs e)
    {
        // A radio set from a command-line switch in the constructor changes before the window
        // loads, and the list is filled by the Loaded handler instead.
        if (!IsLoaded || _refreshing) return;
        RefreshSources();
    }

    // 每次打开下拉都重新枚举，热拔插的屏幕/窗口才看得到。
    private void Source_DropDownOpened(object? sender, EventArgs e) => RefreshSources();

    private void Source_Changed(object sender, SelectionChangedEventArgs e)
    {
        // RefreshSources calls UpdateHint itself once it has finished, so the intermediate changes
        // it causes are skipped here.
        if (_refreshing) return;
        UpdateHint();
        if (SourceBox.SelectedItem is SourceItem { Value: WindowInfo info })
            AppendLog($"窗口 {info.W}×{info.H} @({info.X},{info.Y})");
    }

    /// <summary>
    /// For example, with a primary and a secondary display, Extend lists only the secondary, while
    /// Mirror lists both and preselects the primary's index. Window mode lists every enumerated
    /// window and selects the first. Displays are re-read in every mode because UpdateHint needs
    /// them to detect a secondary.
    /// </summary>
    private void RefreshSources()
    {
        if (!IsLoaded) return;
        var mode = CurrentMode;
        _refreshing = true;
        try
        {
            _displays = DisplayCatalog.All();
            if (mode == CastMode.Window) _windows = WindowCatalog.List();
            SourceBox.Items.Clear();
            var selected = 0;
            if (mode == CastMode.Window)
            {
                foreach (var w in _windows) SourceBox.Items.Add(new SourceItem(w.Title, w));
            }
            else
            {
                // 扩展模式列出副屏，否则列出全部屏幕
                var shown = mode == CastMode.Extend
                    ? _displays.Where(d => !d.Primary).ToList()
                    : _displays;
                for (var i = 0; i < shown.Count; i++)
                {
                    SourceBox.Items.Add(new SourceItem(shown[i].Label, shown[i]));
                    if (mode == CastMode.Mirror && shown[i].Primary) selected = i;
                }
            }
            // With an empty list nothing is selected, so Start_Click stops at its "select a
            // source" check.
            if (SourceBox.Items.Count > 0) SourceBox.SelectedIndex = selected;
        }
        finally { _refreshing = false; }
        UpdateHint();
    }

    private void UpdateHint()
    {
        var mode = CurrentMode;
        var hasSecondary = _displays.Any(d => !d.Primary);
        var hasItems = SourceBox.Items.Count > 0;
        ModeHint.Text = mode switch
        {
            CastMode.Mirror => "把所选屏幕完整镜像到电视，适合演示、放映和开会。",
            CastMode.Extend => hasSecondary
                ? "把扩展出来的副屏送上电视，电脑主屏可以继续处理其他内容。"
                : "没有检测到副屏。先在 Windows 按 Win+P 选择“扩展”，或改用“单窗口”投屏。",
            _ => hasItems
                ? "只投所选窗口，桌面和其他应用不会出现在电视上；窗口被遮挡或移动后，请重新开始。"
                : "没有可投的窗口，请先打开要展示的应用。",
        };
        // The button stays enabled while a session runs so that it can stop it. Only Extend mode
        // without a secondary display disables starting.
        StartButton.IsEnabled = _session != null || mode != CastMode.Extend || hasSecondary;
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // The same button starts and stops, so a click during a session ends it.
        if (_session != null) { StopSession(); return; }

        var raw = HostBox.Text.Trim();
        if (string.IsNullOrEmpty(raw))
        {
            SetStatus("请填写接收端地址", "", false);
            return;
        }
        // 支持 "192.168.8.101:8555" 直接输入，兼容本机回环与局域网
        var host = raw;
        var port = 8555;
        var colon = raw.LastIndexOf(':');
        // Only a numeric suffix after the last colon is taken as a port, so "host:abc" stays whole
        // as the host, and colon > 0 leaves a leading colon alone. An address with more colons is
        // IPv6 and has a port only when written [v6]:port.
        if (colon > 0 && (raw.IndexOf(':') == colon || raw[colon - 1] == ']') && int.TryParse(raw[(colon + 1)..], out var p)) { host = raw[..colon]; port = p; }

        if (SourceBox.SelectedItem is not SourceItem picked)
        {
            SetStatus("请选择投屏源", "", false);
            return;
        }
        int ox = 0, oy = 0, w = 0, h = 0;
        IntPtr windowHandle = IntPtr.Zero;
        if (picked.Value is WindowInfo chosen)
        {
            // 以窗口的实时位置为准。
            var live = WindowCatalog.Bounds(chosen.Handle);
            ox = live.X; oy = live.Y; w = live.W; h = live.H;
            windowHandle = chosen.Handle;
            // Live bounds under 40 px on either side are treated as a closed or hidden window. The
            // list is refreshed and nothing is started.
            if (w < 40 || h < 40)
            {
                AppendLog("所选窗口已关闭或不可见，已刷新列表");
                RefreshSources();
                return;
            }
        }
        else if (picked.Value is DisplayInfo display)
        {
            ox = display.X;
            oy = display.Y;
            w = display.W;
            h = display.H;
        }
        // Catches a zero-size display, and a picked value of neither type that leaves all four
        // values at zero.
        if (w <= 0 || h <= 0)
        {
            SetStatus("投屏源不可用", "", false);
            return;
        }

        var modeName = CurrentMode switch
        {
            CastMode.Mirror => "复制",
            CastMode.Extend => "扩展",
            _ => "单窗口",
        };
        // The output size and the other numeric arguments are fixed; only the source rectangle and
        // the window handle vary with the selection.
        _session = new CastSession(host, port,
            1920, 1080, 8_000_000, true,
            origX: ox, origY: oy, origW: w, origH: h, windowHandle: windowHandle);
        _session.Log += AppendLog;
        // StateChanged may come from a worker thread, so UI updates are marshalled. Only the
        // stopped case is handled here, the same way as the stop button.
        _session.StateChanged += running => Dispatcher.Invoke(() =>
        {
            if (!running) StopSession();
        });
        // Start comes after both subscriptions, so log lines and state changes raised while
        // starting are not lost.
        _session.Start();
        SetStatus("投屏中", $"{host}:{port} · {modeName}", true);
        StartButton.Content = "停止投屏";
        AppendLog($"{modeName}模式 {w}x{h} @({ox},{oy}) → {host}:{port}");
    }

    private void StopSession()
    {
        // With no session this only resets the status and the button. That is why a later stopped
        // event, or OnClosed, can call it again.
        _session?.Stop();
        _session = null;
        SetStatus("未投屏", "", false);
        StartButton.Content = "开始投屏";
        UpdateHint();
    }

    /// <summary>
    /// The line goes to the file log on the calling thread, then to the on-screen box through the
    /// dispatcher. Discovery and session events can arrive from other threads.
    /// </summary>
    private void AppendLog(string line)
    {
        FileLog.Write(line);
        Dispatcher.Invoke(() =>
        {
            LogBox.AppendText($"{DateTime.Now:HH:mm:ss} {line}\n");
            LogBox.ScrollToEnd();
        });
    }

    private void ExportLogs_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "导出 CastScreen 全部日志",
            FileName = $"CastScreen-v{WindowsUpdater.CurrentVersion}-logs-{DateTime.Now:yyyyMMdd-HHmmss}.txt",
            DefaultExt = ".txt",
            AddExtension = true,
            Filter = "文本日志 (*.txt)|*.txt|所有文件 (*.*)|*.*",
            OverwritePrompt = true,
        };
        // ShowDialog returns false or null on cancel, and either way nothing is exported.
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // The path ExportAll returns is shown to the user as the export location.
            var exported = FileLog.ExportAll(dialog.FileName);
            System.Windows.MessageBox.Show("全部日志已导出：\n" + exported, "CastScreen", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) { System.Windows.MessageBox.Show("导出日志失败：" + ex.Message, "CastScreen", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    /// <summary>
    /// Uses the displays read during the load-time refresh, and lists at most eight windows. A
    /// failed write is ignored, and the window closes either way.
    /// </summary>
    private void RunSelfTest()
    {
        var primary = _displays.FirstOrDefault(d => d.Primary);
        var windows = WindowCatalog.List();
        var report =
            $"displays={_displays.Count} primary={primary?.W}x{primary?.H} " +
            $"windows={windows.Count} sourceItems={SourceBox.Items.Count} " +
            $"startEnabled={StartButton.IsEnabled} hint={ModeHint.Text}\n" +
            string.Join("\n", windows.Take(8).Select(w => $"- {w.Title} {w.W}x{w.H}"));
        try { System.IO.File.WriteAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "selftest.txt"), report); } catch { }
        Close();
    }

    private void SetStatus(string text, string detail, bool active)
    {
        StatusText.Text = text;
        StatusDetail.Text = detail;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(active ? "Ok" : "Danger");
        StatusDot.Fill = (System.Windows.Media.Brush)FindResource(active ? "Ok" : "Danger");
    }


    /// <summary>
    /// With no known update this first runs a manual check. That check shows its own result
    /// message, so this handler simply returns if nothing was found.
    /// </summary>
    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (_availableUpdate == null)
        {
            await CheckForUpdatesAsync(true);
            if (_availableUpdate == null) return;
        }
        var update = _availableUpdate;
        var confirm = System.Windows.MessageBox.Show(
            $"发现 CastScreen {update.VersionName}\n\n{update.Notes}\n\n现在下载并自动替换当前版本？",
            "CastScreen 在线升级", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (confirm != MessageBoxResult.Yes) return;
        UpdateButton.IsEnabled = false;
        UpdateButton.Content = "正在下载更新…";
        try
        {
            // On success the window closes. On failure the button is re-enabled and relabelled
            // with the same update, so the user can retry.
            await WindowsUpdater.DownloadAndPrepareInstallAsync(update);
            Close();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("更新失败：" + ex.Message, "CastScreen 在线升级", MessageBoxButton.OK, MessageBoxImage.Warning);
            UpdateButton.IsEnabled = true;
            UpdateButton.Content = "发现 v" + update.VersionName + " · 立即更新";
        }
    }

    /// <summary>
    /// manual controls whether the button is disabled during the check and whether result or
    /// failure message boxes appear. An automatic check only updates the button label.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        if (_checkingUpdate) return;
        _checkingUpdate = true;
        if (manual)
        {
            UpdateButton.IsEnabled = false;
            UpdateButton.Content = "正在检查…";
        }
        try
        {
            _availableUpdate = await WindowsUpdater.CheckAsync();
            if (_availableUpdate == null)
            {
                UpdateButton.Content = "v" + WindowsUpdater.CurrentVersion + " · 检查更新";
                if (manual) System.Windows.MessageBox.Show("当前已是最新版本 " + WindowsUpdater.CurrentVersion + "。", "CastScreen 在线升级", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                UpdateButton.Content = "发现 v" + _availableUpdate.VersionName + " · 立即更新";
            }
        }
        catch (Exception ex)
        {
            UpdateButton.Content = "v" + WindowsUpdater.CurrentVersion + " · 检查更新";
            if (manual) System.Windows.MessageBox.Show("检查更新失败：" + ex.Message, "CastScreen 在线升级", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _checkingUpdate = false;
            // Runs after automatic checks as well, so the button always ends up clickable.
            UpdateButton.IsEnabled = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        StopSession();
        _discovery.Dispose();
        base.OnClosed(e);
    }
}
