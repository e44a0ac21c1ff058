/*
 * Hosts a remote-desktop viewer whose ViewerSession events (state, agent info, desktop changes,
 * frames, close) arrive off the UI thread and are queued onto it through the Dispatcher before any
 * control is touched. Frames are JPEG patches that a header places on one shared WriteableBitmap
 * canvas, rebuilt whenever the header's size changes. Mouse, wheel and key input over the image
 * becomes ViewerEvent messages with positions normalized to the shown image, while sliders, the
 * monitor list and minimizing send cfg events. Loaded starts the session, Closing cancels the
 * shared token and Closed disposes the session.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CalveTia.Contracts;
using Strings = CalveTia.App.Resources.Strings;

namespace CalveTia.App.Viewer;

public partial class ViewerWindow : Window
{
    private readonly ViewerSession _session;
    /// <summary>
    /// One token shared by connect, receive and every send; cancelling it stops them all together.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Holds the composed remote screen; null means the next frame creates a fresh bitmap at the
    /// header's size.
    /// </summary>
    private WriteableBitmap? _canvas;
    private IReadOnlyList<MonitorInfo> _monitors = [];
    /// <summary>
    /// Starts true so slider and combo events are ignored until the first agent info has filled the
    /// monitor list; OnInfoReceived also raises it while rebuilding the list.
    /// </summary>
    private bool _suppressConfigEvents = true;
    private WindowState _preFullscreenState;
    private WindowStyle _preFullscreenStyle;
    /// <summary>
    /// Keeps a minimize from sending more than one throttle cfg, and lets a restore send the
    /// settings back only if a throttle was sent.
    /// </summary>
    private bool _minimizedThrottleActive;
    // The subtitle shown again when the remote returns to the default desktop.
    private string _machineInfo = "";

    public ViewerWindow(Uri serverWsBase, ConnectResponse connect)
    {
        InitializeComponent();

        TitleBlock.Text = connect.DeviceName;
        Title = "CalveTia — " + connect.DeviceName;

        _session = new ViewerSession(serverWsBase, connect.ViewerWebSocketPath);
        _session.StateChanged += OnStateChanged;
        _session.InfoReceived += OnInfoReceived;
        _session.DesktopChanged += OnDesktopChanged;
        _session.FrameReceived += OnFrameReceived;
        _session.Closed += OnClosed;

        Loaded += async (_, _) => await StartAsync();
        Closing += (_, _) => _cts.Cancel();
        // Releases the socket once the window is gone.
        Closed += (_, _) => _session.Dispose();

        // Minimizing throttles the stream: demanding quality on a window nobody can see is
        // wasted work/bandwidth.
        StateChanged += OnWindowStateChanged;
    }

    private void OnWindowStateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            // Repeated StateChanged events while still minimized must not resend the cfg.
            if (_minimizedThrottleActive) return;
            _minimizedThrottleActive = true;
            Send(new ViewerEvent { T = "cfg", Fps = 1 });
        }
        else if (_minimizedThrottleActive)
        {
            _minimizedThrottleActive = false;
            // The throttle only sets Fps to 1, so restoring resends both slider values, then an
            // rkf event, because frames received while minimized were dropped without being drawn.
            Send(new ViewerEvent { T = "cfg", Quality = (int)QualitySlider.Value, Fps = (int)FpsSlider.Value });
            Send(new ViewerEvent { T = "rkf" });
        }
    }

    private async Task StartAsync()
    {
        try
        {
            await _session.ConnectAsync(_cts.Token);
            // Receives until the relay closes; Closed reports why.
            await _session.RunAsync(_cts.Token);
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation when the window closes during connect or
            // receive, ends up here and shows its message on the overlay.
            Dispatcher.Invoke(() => OverlayText.Text = string.Format(Strings.Viewer_Overlay_ConnectFailed, ex.Message));
        }
    }

    private void OnStateChanged(string state)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // For example "ending-soon-5" yields minutes "5"; this case only shows the banner and
            // returns, leaving the overlay and status dot as they were.
            if (state.StartsWith("ending-soon-", StringComparison.Ordinal))
            {
                string minutes = state["ending-soon-".Length..];
                EndingSoonText.Text = string.Format(Strings.Viewer_EndingSoon, minutes);
                EndingSoonBanner.Visibility = Visibility.Visible;
                return;
            }

            OverlayText.Text = state switch
            {
                "waiting-agent" => Strings.Viewer_Overlay_WaitingAgent,
                "connected" => "",
                _ => string.Format(Strings.Viewer_Overlay_UnknownState, state),
            };

            // Green only when connected; every other state falls back to neutral gray.
            StatusDot.Fill = state == "connected"
                ? (Brush)FindResource("GreenBrush")
                : (Brush)FindResource("TextMutedBrush");
        });
    }

    private void OnInfoReceived(AgentEvent info)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Kept in _machineInfo so OnDesktopChanged can put this subtitle back later.
            SubBlock.Text = _machineInfo = $"{info.Machine} · v{info.Version}{(info.Elevated == true ? Strings.Viewer_ElevatedSuffix : "")}";
            _monitors = info.Monitors ?? [];

            _suppressConfigEvents = true;
            // Clearing drops SelectedIndex to -1 and may raise SelectionChanged; the suppress flag
            // set above keeps that from sending a cfg.
            MonitorCombo.Items.Clear();
            MonitorCombo.Items.Add(Strings.Viewer_AllMonitors);
            foreach (MonitorInfo m in _monitors)
            {
                // Monitor indexes are shown one-based, so agent index 0 is listed as monitor 1;
                // list position 0 is always the all-monitors entry.
                MonitorCombo.Items.Add(string.Format(Strings.Viewer_MonitorItem, m.Index + 1, m.Width, m.Height) + (m.Primary ? Strings.Viewer_MonitorItemPrimary : ""));
            }
            MonitorCombo.SelectedIndex = 0;
            _suppressConfigEvents = false;
        });
    }

    private void OnDesktopChanged(string desktop)
    {
        Dispatcher.BeginInvoke(() =>
        {
            SubBlock.Text = desktop == "Default"
                ? _machineInfo
                : string.Format(Strings.Viewer_DesktopChanged, desktop);
        });
    }

    private void OnFrameReceived(FrameHeader header, byte[] jpeg)
    {
        Dispatcher.BeginInvoke(() =>
        {
            // Nobody can see a minimized window, so skip decoding its frames.
            if (WindowState == WindowState.Minimized)
            {
                return;
            }

            try
            {
                using var ms = new MemoryStream(jpeg);
                var frame = new FormatConvertedBitmap(
                    new JpegBitmapDecoder(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0],
                    PixelFormats.Bgra32,
                    null,
                    0);

                // The header, not the decoded patch, gives the full canvas size, so a size change
                // in the header replaces the bitmap and rebinds the image.
                if (_canvas is null || _canvas.PixelWidth != header.ImageWidth || _canvas.PixelHeight != header.ImageHeight)
                {
                    _canvas = new WriteableBitmap(header.ImageWidth, header.ImageHeight, 96, 96, PixelFormats.Bgra32, null);
                    RemoteImage.Source = _canvas;
                }

                // A patch may extend past the canvas — clamp it rather than throwing.
                int width = Math.Min(frame.PixelWidth, _canvas.PixelWidth - header.X);
                int height = Math.Min(frame.PixelHeight, _canvas.PixelHeight - header.Y);
                // A patch placed at or beyond the right or bottom edge leaves nothing to draw.
                if (width <= 0 || height <= 0)
                {
                    return;
                }

                int stride = frame.PixelWidth * 4;
                var pixels = new byte[stride * frame.PixelHeight];
                frame.CopyPixels(pixels, stride, 0);

                // The source rect takes the top-left width-by-height block of the patch, using the
                // patch's full stride, and writes it at the header's X and Y.
                _canvas.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, header.X, header.Y);
                OverlayText.Text = "";
            }
            catch (Exception ex) when (ex is NotSupportedException or ArgumentException or FileFormatException)
            {
                Diagnostics.CrashLog.Write($"{nameof(ViewerWindow)}.{nameof(OnFrameReceived)}", ex, false);
            }
        });
    }

    private void OnClosed(string reason)
    {
        Dispatcher.BeginInvoke(() =>
        {
            OverlayText.Text = string.Format(Strings.Viewer_Overlay_ConnectionClosed, reason);
            StatusDot.Fill = (Brush)FindResource("RedBrush");
        });
    }

    private bool TryNormalize(Point p, out double nx, out double ny)
    {
        nx = ny = 0;
        if (RemoteImage.Source is not BitmapSource src || RemoteImage.ActualWidth <= 0 || RemoteImage.ActualHeight <= 0)
        {
            return false;
        }

        // Fits the bitmap into the control at uniform scale and centres it. Example: control
        // 1000x500, source 1920x1080 gives scale 0.463, drawn 888.9x500, offsetX 55.6; a click at
        // (500,250) maps to (0.5,0.5).
        double scale = Math.Min(RemoteImage.ActualWidth / src.PixelWidth, RemoteImage.ActualHeight / src.PixelHeight);
        double renderedWidth = src.PixelWidth * scale;
        double renderedHeight = src.PixelHeight * scale;
        double offsetX = (RemoteImage.ActualWidth - renderedWidth) / 2;
        double offsetY = (RemoteImage.ActualHeight - renderedHeight) / 2;

        nx = (p.X - offsetX) / renderedWidth;
        ny = (p.Y - offsetY) / renderedHeight;

        // nx and ny keep their computed values even when this returns false, so callers can still
        // use positions outside 0..1.
        return nx is >= 0 and <= 1 && ny is >= 0 and <= 1;
    }

    /// <summary>
    /// The task returned by SendAsync is not awaited, so input handlers return without waiting for
    /// the socket.
    /// </summary>
    private void Send(ViewerEvent ev) => _session.SendAsync(ev, _cts.Token);

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (TryNormalize(e.GetPosition(RemoteImage), out double nx, out double ny))
        {
            Send(new ViewerEvent { T = "mm", X = nx, Y = ny });
        }
    }

    private void OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Gives the image keyboard focus so the key handlers receive keys after a click.
        RemoteImage.Focus();
        if (TryNormalize(e.GetPosition(RemoteImage), out double nx, out double ny))
        {
            Send(new ViewerEvent { T = "md", Button = ButtonIndex(e.ChangedButton), X = nx, Y = ny });
        }
    }

    private void OnMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Unlike move and down, mouse-up is sent even outside the image, with coordinates that may
        // fall outside 0..1, or 0,0 when no image is shown yet.
        TryNormalize(e.GetPosition(RemoteImage), out double nx, out double ny);
        Send(new ViewerEvent { T = "mu", Button = ButtonIndex(e.ChangedButton), X = nx, Y = ny });
    }

    private static int ButtonIndex(MouseButton b) => b switch
    {
        MouseButton.Left => 0,
        MouseButton.Middle => 1,
        MouseButton.Right => 2,
        MouseButton.XButton1 => 3,
        MouseButton.XButton2 => 4,
        _ => 0,
    };

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Delta is 120 per notch and its sign is flipped, so one notch forward (Delta 120) sends
        // Dy -1.0.
        Send(new ViewerEvent { T = "mw", Dy = -e.Delta / 120.0 });
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held WPF reports Key.System and puts the real key in SystemKey.
        string? code = WpfKeyMapper.ToCode(e.Key == Key.System ? e.SystemKey : e.Key);
        if (code is null)
        {
            return;
        }
        Send(new ViewerEvent { T = "kd", Code = code });
        // Handled is set only for mapped keys, so keys without a code keep their normal WPF
        // handling.
        e.Handled = true;
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        string? code = WpfKeyMapper.ToCode(e.Key == Key.System ? e.SystemKey : e.Key);
        if (code is null)
        {
            return;
        }
        Send(new ViewerEvent { T = "ku", Code = code });
        e.Handled = true;
    }

    private void OnLostFocus(object sender, RoutedEventArgs e)
    {
        Send(new ViewerEvent { T = "rel" });
    }

    private void OnConfigChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_suppressConfigEvents)
        {
            return;
        }
        Send(new ViewerEvent { T = "cfg", Quality = (int)QualitySlider.Value, Fps = (int)FpsSlider.Value });
    }

    private void OnMonitorChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressConfigEvents || MonitorCombo.SelectedIndex < 0)
        {
            return;
        }

        int index = MonitorCombo.SelectedIndex - 1; // 0 is "all monitors".
        // Example: SelectedIndex 2 sends _monitors[1].Index; SelectedIndex 0, or a position past
        // the list, sends -1.
        int selected = index >= 0 && index < _monitors.Count ? _monitors[index].Index : -1;
        _canvas = null; // Force a resize on the next keyframe for the new scope.
        Send(new ViewerEvent { T = "cfg", Monitor = selected });
    }

    private void OnFullscreenClick(object sender, RoutedEventArgs e)
    {
        // A style of None is taken to mean fullscreen is on, so the saved state and style are
        // restored.
        if (WindowStyle != WindowStyle.None)
        {
            _preFullscreenState = WindowState;
            _preFullscreenStyle = WindowStyle;
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = _preFullscreenStyle;
            WindowState = _preFullscreenState;
        }
    }

    private async void OnDisconnectClick(object sender, RoutedEventArgs e)
    {
        // Cancelling first stops the receive loop and pending sends before the session is closed;
        // the Closing handler cancels again, and Closed then disposes the session.
        await _cts.CancelAsync();
        await _session.CloseAsync();
        Close();
    }
}
