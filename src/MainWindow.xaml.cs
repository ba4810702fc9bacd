/*
 * Runs the board-writing window. A one-second timer watches the serial port list: it drops the
 * connection when its port disappears and otherwise starts a detection, which probes each port on
 * a worker thread. Choosing a file converts it on a worker thread into a MediaResult. That result
 * is rendered for the selected orientation into looping preview frames and an RGB565 byte buffer.
 * Burning closes the detected connection, reopens the same port on a worker thread, probes again
 * and writes the buffer while the system is kept awake, then detects again. The _busy and _closing
 * flags and a one-slot semaphore keep detection, conversion and burning from overlapping.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows;
using System.IO.Ports;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Msu2GifWriter.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Polls once a second; each tick may start a detection, and the gate keeps detections from
    /// overlapping.
    /// </summary>
    private readonly DispatcherTimer _deviceTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Its interval is set on each render from the media's frame timing, and it runs only for
    /// animated media.
    /// </summary>
    private readonly DispatcherTimer _previewTimer = new();
    /// <summary>
    /// Held for the length of one detection; callers try it with a zero timeout and give up rather
    /// than queue.
    /// </summary>
    private readonly SemaphoreSlim _detectionGate = new(1, 1);
    /// <summary>
    /// The connection found by detection; it is cleared through DisconnectDevice so it is disposed
    /// at most once.
    /// </summary>
    private Msu2Device? _device;
    private ProbeInfo? _probe;
    private MediaResult? _media;
    private RenderedMedia? _rendered;
    private string? _mediaPath;
    /// <summary>
    /// Index into the current rendering's preview frames, reset to 0 on each render.
    /// </summary>
    private int _previewFrame;
    /// <summary>
    /// Set by SetBusy during conversion and burning; it blocks detection and closing, and it blocks
    /// orientation changes.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set once the window is really closing; a detection that finishes afterwards disposes what it
    /// found instead of keeping it.
    /// </summary>
    private bool _closing;

    public MainWindow()
    {
        InitializeComponent();
        // Each enum value becomes a choice labelled by Title; index 0 is picked here, before the
        // window loads, which is why the selection handler checks IsLoaded.
        OrientationBox.ItemsSource = Enum.GetValues<OrientationMode>()
            .Select(value => new OrientationChoice(value, value.Title())).ToArray();
        OrientationBox.SelectedIndex = 0;
        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
        _deviceTimer.Tick += DeviceTimer_Tick;
        _previewTimer.Tick += PreviewTimer_Tick;
    }

    /// <summary>
    /// The timer starts before the first detection; its first tick comes a second later and backs
    /// off through the gate if this detection is still running.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        _deviceTimer.Start();
        await DetectDeviceAsync(showErrors: false);
    }

    private async void DeviceTimer_Tick(object? sender, EventArgs e)
    {
        if (_busy || _closing)
        {
            return;
        }

        // Port names compare without case, so a port listed in different case still counts as
        // present.
        string[] ports = SerialPort.GetPortNames();
        if (_device is not null && !ports.Contains(_device.PortName, StringComparer.OrdinalIgnoreCase))
        {
            DisconnectDevice();
            SetDeviceDisplay(null, "设备已断开，请重新连接。", error: true);
        }

        // Also reached right after a disconnect above, so a replugged board can be found on the
        // same tick.
        if (_device is null)
        {
            await DetectDeviceAsync(showErrors: false);
        }
    }

    private async void DetectButton_Click(object sender, RoutedEventArgs e)
    {
        // DetectDeviceAsync returns at once while a device is held, so the current one is dropped
        // first to force a fresh scan.
        DisconnectDevice();
        await DetectDeviceAsync(showErrors: true);
    }

    private async Task DetectDeviceAsync(bool showErrors)
    {
        // WaitAsync(0) takes the gate only if it is free; a timer tick that arrives mid-scan
        // returns instead of waiting.
        if (_busy || _closing || !await _detectionGate.WaitAsync(0))
        {
            return;
        }

        try
        {
            // An existing connection is kept as is; a rescan needs DisconnectDevice first.
            if (_device is not null)
            {
                return;
            }

            DeviceStatus.Text = "●  正在检测设备…";
            DeviceStatus.Foreground = Brushes.DarkOrange;
            DeviceDetails.Text = "正在扫描串口。";
            DetectButton.IsEnabled = false;

            // Opening a serial port can block briefly.
            // Keep the scan off the WPF thread so startup and detection never stall.
            (Msu2Device? device, ProbeInfo? probe, Exception? error) = await Task.Run<(Msu2Device?, ProbeInfo?, Exception?)>(() =>
            {
                Exception? lastError = null;
                // Ports are tried in case-insensitive name order and the first that answers the
                // probe wins. Each failed candidate is disposed and only the last failure is
                // returned: if COM3 and COM5 both fail, COM5's error is the one reported.
                foreach (string portName in SerialPort.GetPortNames()
                             .OrderBy(name => name, StringComparer.OrdinalIgnoreCase))
                {
                    var candidate = new Msu2Device(portName);
                    try
                    {
                        ProbeInfo result = candidate.ConnectAndProbe();
                        return (candidate, result, null);
                    }
                    catch (Exception candidateError)
                    {
                        lastError = candidateError;
                        candidate.Dispose();
                    }
                }

                return (null, null, lastError);
            });

            // The window may have started closing during the scan; the found device is then
            // disposed rather than stored.
            if (_closing)
            {
                device?.Dispose();
                return;
            }

            // Both fields are assigned even when null, so a failed scan leaves no stale probe
            // behind.
            _device = device;
            _probe = probe;

            if (_device is null || _probe is null)
            {
                SetDeviceDisplay(null, "未找到 KU-1，请检查USB连接。", true);
                // Errors are shown only for a detection started by the button; timer scans fail
                // silently.
                if (showErrors && error is not null)
                {
                    PhaseText.Text = "检测失败：" + FriendlyError(error);
                }
            }
            else
            {
                // A connected but unsupported screen is shown as a warning, and UpdateBurnButton
                // keeps the burn button off.
                SetDeviceDisplay(_probe, null, !_probe.Supported);
                PhaseText.Text = _probe.Supported ? "设备检测完成" : "已连接，但屏幕型号不受此版本支持";
            }
        }
        finally
        {
            // Runs on every path inside the try, including the early return, so the gate taken
            // above is always released.
            DetectButton.IsEnabled = !_busy;
            UpdateBurnButton();
            _detectionGate.Release();
        }
    }

    /// <summary>
    /// A null probe means not connected and shows the given details or a default prompt; otherwise
    /// the probe's Supported flag picks the status text and colour.
    /// </summary>
    private void SetDeviceDisplay(ProbeInfo? probe, string? details, bool error)
    {
        if (probe is null)
        {
            DeviceStatus.Text = "●  设备未连接";
            DeviceStatus.Foreground = Brushes.Crimson;
            DeviceDetails.Text = details ?? "请连接 KU-1。";
            return;
        }

        DeviceStatus.Text = probe.Supported ? "●  设备已连接，可烧写" : "●  屏幕型号不受支持";
        DeviceStatus.Foreground = probe.Supported ? Brushes.LimeGreen : Brushes.DarkOrange;
        DeviceDetails.Text = probe.Summary;
    }

    private async void SelectButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择GIF或图片",
            Filter = "支持的图像|*.gif;*.jpg;*.jpeg;*.png;*.heif;*.heic;*.hif|" +
                     "GIF 动图|*.gif|图片|*.jpg;*.jpeg;*.png;*.heif;*.heic;*.hif|所有文件|*.*",
            CheckFileExists = true,
            Multiselect = false,
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        SetBusy(true, "正在转换素材…");
        Progress.Value = 0;
        try
        {
            // Created on the UI thread, so reports from the worker are run back on it. The bar
            // value is in thousandths: 9 of 36 frames gives 250, and a zero total gives 0.
            var conversionProgress = new Progress<(int Completed, int Total)>(value =>
            {
                Progress.Value = value.Total == 0 ? 0 : value.Completed * 1000d / value.Total;
                PhaseText.Text = $"正在转换：{value.Completed}/{value.Total} 帧";
            });
            MediaResult media = await Task.Run(() => MediaConverter.Convert(dialog.FileName, conversionProgress));
            _media = media;
            _mediaPath = dialog.FileName;
            // Rendering runs on the UI thread right after conversion, using the orientation
            // currently selected.
            RenderSelectedOrientation();

            string mediaKind = media.Animated ? "GIF" : "单张图片";
            MediaDetails.Text = $"{System.IO.Path.GetFileName(dialog.FileName)}\n" +
                                 $"源尺寸 {media.SourceWidth}×{media.SourceHeight} · {mediaKind} · " +
                                 $"输出36帧 / {MediaConverter.ImageBytes:N0}字节";
            PhaseText.Text = "转换完成，可以烧写";
            Progress.Value = 0;
        }
        catch (Exception error)
        {
            // All media state is cleared together, so neither the preview nor the burn button
            // keeps a result from a failed conversion.
            _media = null;
            _rendered = null;
            _mediaPath = null;
            PreviewImage.Source = null;
            MediaDetails.Text = "转换失败，请换一个GIF或图片。";
            PhaseText.Text = "转换失败：" + FriendlyError(error);
            MessageBox.Show(this, FriendlyError(error), "无法转换图像", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private void OrientationBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips the event fired while the constructor sets the first selection, and does nothing
        // before any media is loaded.
        if (!IsLoaded || _media is null || _busy)
        {
            return;
        }

        try
        {
            RenderSelectedOrientation();
            PhaseText.Text = "方向补偿已更新";
        }
        catch (Exception error)
        {
            PhaseText.Text = "预览失败：" + FriendlyError(error);
        }
    }

    private void RenderSelectedOrientation()
    {
        if (_media is null)
        {
            return;
        }

        // Falls back to Normal when no choice is selected.
        OrientationMode mode = (OrientationBox.SelectedItem as OrientationChoice)?.Value ?? OrientationMode.Normal;
        RenderedMedia rendered = _media.Render(mode);
        _rendered = rendered;
        _previewFrame = 0;
        PreviewImage.Source = rendered.PreviewFrames[0];
        // The timer is stopped before any restart, so a still image stays on frame 0 and an
        // animated one restarts from it.
        _previewTimer.Stop();
        if (_media.Animated)
        {
            // Keeps the frame period within 20–2000 ms; a reported 5000 ms becomes 2000 ms.
            _previewTimer.Interval = TimeSpan.FromMilliseconds(
                Math.Clamp(rendered.PreviewIntervalMs, 20, 2000));
            _previewTimer.Start();
        }
        UpdateBurnButton();
    }

    private void PreviewTimer_Tick(object? sender, EventArgs e)
    {
        if (_rendered is null || _rendered.PreviewFrames.Count == 0)
        {
            return;
        }

        // Wraps to frame 0 after the last frame, so the preview loops.
        _previewFrame = (_previewFrame + 1) % _rendered.PreviewFrames.Count;
        PreviewImage.Source = _rendered.PreviewFrames[_previewFrame];
    }

    private async void BurnButton_Click(object sender, RoutedEventArgs e)
    {
        if (_rendered is null || _probe?.Supported != true || _device is null)
        {
            return;
        }

        MessageBoxResult confirmation = MessageBox.Show(
            this,
            "即将擦除并覆盖主板中原有的板载动画。烧写期间不要拔线。\n\n继续吗？",
            "确认烧写",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // The port name and bytes are copied out first because DisconnectDevice clears _device,
        // and the connection is closed so the worker can open the port itself.
        string portName = _device.PortName;
        byte[] bytes = _rendered.Rgb565;
        DisconnectDevice();
        SetBusy(true, "正在擦除原有动画，请耐心等待…", indeterminate: true);
        // Device polling stops so that no detection reopens the port during the write.
        _deviceTimer.Stop();
        _previewTimer.Stop();
        // Keeps the system and display awake until the reset in finally; both calls run on the UI
        // thread because the await resumes there.
        SetThreadExecutionState(ExecutionState.Continuous | ExecutionState.SystemRequired | ExecutionState.DisplayRequired);

        try
        {
            var burnTimer = System.Diagnostics.Stopwatch.StartNew();
            var writingStarted = false;
            // The bar stays indeterminate through erasing and turns determinate on the first page
            // report; the handler runs on the UI thread, so the captured flag needs no locking.
            var writeProgress = new Progress<(int Completed, int Total)>(value =>
            {
                if (!writingStarted)
                {
                    writingStarted = true;
                    Progress.IsIndeterminate = false;
                }

                Progress.Value = value.Completed * 1000d / value.Total;
                int percent = (int)Math.Round(value.Completed * 100d / value.Total);
                PhaseText.Text = $"正在烧写动画：{percent}%（{value.Completed}/{value.Total}页）";
            });

            await Task.Run(() =>
            {
                // Open the COM port on this worker thread instead of the UI thread.
                using var burnDevice = new Msu2Device(portName);
                // The board is probed again on the fresh connection, and an unsupported screen
                // aborts before anything is written.
                ProbeInfo burnProbe = burnDevice.ConnectAndProbe();
                if (!burnProbe.Supported)
                {
                    throw new InvalidOperationException(
                        $"设备为{burnProbe.Width}×{burnProbe.Height} {burnProbe.Controller}，不支持烧写。");
                }

                burnDevice.ProgramAnimation(bytes, writeProgress);
            });

            Progress.IsIndeterminate = false;
            Progress.Value = 1000;
            burnTimer.Stop();
            PhaseText.Text = $"烧写成功，用时{burnTimer.Elapsed.TotalSeconds:F1}秒。重新通电后会自动循环播放。";
            MessageBox.Show(this, $"板载动画已经烧写完成。\n用时：{burnTimer.Elapsed.TotalSeconds:F1}秒", "烧写成功", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception error)
        {
            Progress.IsIndeterminate = false;
            PhaseText.Text = "烧写失败：" + FriendlyError(error);
            MessageBox.Show(
                this,
                FriendlyError(error) + "\n\n不要立即重复点击；若停在擦除阶段，请等待约一分钟后重新插拔主板再试。",
                "烧写失败",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Continuous alone clears the keep-awake request made before the burn.
            SetThreadExecutionState(ExecutionState.Continuous);
            // SetBusy(false) must come before the new detection, since DetectDeviceAsync returns
            // at once while _busy is set.
            SetBusy(false);
            _deviceTimer.Start();
            await DetectDeviceAsync(showErrors: false);
            // The preview resumes only for animated media, matching RenderSelectedOrientation.
            if (_media?.Animated == true)
            {
                _previewTimer.Start();
            }
        }
    }

    /// <summary>
    /// The values match the Win32 ES_ flags taken by SetThreadExecutionState; Continuous makes a
    /// request last until it is changed.
    /// </summary>
    [Flags]
    private enum ExecutionState : uint
    {
        Continuous = 0x80000000,
        SystemRequired = 0x00000001,
        DisplayRequired = 0x00000002,
    }

    [DllImport("kernel32.dll")]
    private static extern ExecutionState SetThreadExecutionState(ExecutionState state);

    private void SetBusy(bool busy, string? phase = null, bool indeterminate = false)
    {
        _busy = busy;
        SelectButton.IsEnabled = !busy;
        DetectButton.IsEnabled = !busy;
        OrientationBox.IsEnabled = !busy;
        // The bar is indeterminate only while busy and when asked for, so clearing busy always
        // ends the indeterminate state.
        Progress.IsIndeterminate = busy && indeterminate;
        if (phase is not null)
        {
            PhaseText.Text = phase;
        }
        UpdateBurnButton();
    }

    private void UpdateBurnButton()
    {
        // Burning needs an idle window, a rendered buffer, a supported probe and an open device;
        // the state changes above call this to recompute the button.
        BurnButton.IsEnabled = !_busy && _rendered is not null && _probe?.Supported == true && _device is not null;
    }

    private void DisconnectDevice()
    {
        _probe = null;
        // Taking and clearing the field in one step means a second call finds null and never
        // disposes the same device twice.
        Msu2Device? device = Interlocked.Exchange(ref _device, null);
        try
        {
            device?.Dispose();
        }
        catch
        {
            // The device may already be unusable after an unplug.
        }
        UpdateBurnButton();
    }

    private static string FriendlyError(Exception error)
    {
        // Unwraps Task and reflection wrappers: an AggregateException around an IOException yields
        // the IOException's message. Any other exception type ends the loop.
        Exception inner = error;
        while (inner.InnerException is not null &&
               inner is AggregateException or TargetInvocationException)
        {
            inner = inner.InnerException;
        }
        return inner.Message;
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing is refused while busy so that a conversion or a burn is not cut off.
        if (_busy)
        {
            e.Cancel = true;
            MessageBox.Show(this, "正在烧写或转换，完成前不能退出。", "请稍候", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Set before the timers stop, so a detection still awaiting its scan disposes its result.
        _closing = true;
        _deviceTimer.Stop();
        _previewTimer.Stop();
        DisconnectDevice();
    }

    private sealed record OrientationChoice(OrientationMode Value, string Label)
    {
        /// <summary>
        /// Lets the combo box show the label when it displays items as text.
        /// </summary>
        public override string ToString() => Label;
    }
}

internal static class OrientationModeExtensions
{
    /// <summary>
    /// The default arm covers Normal and any other value.
    /// </summary>
    public static string Title(this OrientationMode mode) => mode switch
    {
        OrientationMode.Rotate180 => "旋转180°",
        OrientationMode.MirrorHorizontal => "左右镜像",
        OrientationMode.MirrorVertical => "上下镜像",
        _ => "不补偿（原始数据）",
    };
}
