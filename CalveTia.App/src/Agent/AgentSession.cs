using System.Collections.Concurrent;
using System.Drawing;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using CalveTia.App.Capture;
using CalveTia.App.Net;
using CalveTia.App.Resources;
using CalveTia.Contracts;

namespace CalveTia.App.Agent;

/// <summary>
/// The agent's side of a relayed session: streams the screen to the viewer and applies the
/// viewer's input, until the relay closes or ct is cancelled.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AgentSession
{
    private readonly Uri _relayUri;
    private readonly Action<string> _log;

    public AgentSession(Uri relayUri, Action<string> log)
    {
        _relayUri = relayUri;
        _log = log;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        using var ws = new ClientWebSocket();
        ws.Options.KeepAliveInterval = Protocol.KeepAliveInterval;
        await ws.ConnectAsync(_relayUri, ct);
        _log(Strings.AgentSession_Connected);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var events = new BlockingCollection<ViewerEvent>();
        var desk = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // SetThreadDesktop works only on a thread without windows or hooks, so capture and input
        // get a thread of their own.
        new Thread(() =>
        {
            try
            {
                RunDesktopThread(ws, events, cts.Token);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
            catch (Exception ex)
            {
                desk.TrySetException(ex);
            }
            desk.TrySetResult();
        }) { IsBackground = true, Name = nameof(AgentSession) }.Start();

        var receive = ReceiveAsync(ws, events, cts.Token);
        await Task.WhenAny(receive, desk.Task);
        var relayOpen = ws.State == WebSocketState.Open;
        await cts.CancelAsync();
        // A send that failed because the relay went away is the normal end, not a failure; the
        // thread is awaited either way so it releases held keys before the socket is disposed.
        try
        {
            await desk.Task;
        }
        catch (Exception) when (!relayOpen) { }
        await receive;

        if (ws.State == WebSocketState.CloseReceived)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        }
    }

    private static async Task ReceiveAsync(ClientWebSocket ws, BlockingCollection<ViewerEvent> events, CancellationToken ct)
    {
        var buffer = new byte[4096];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                message.SetLength(0);
                ValueWebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(buffer.AsMemory(), ct);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                if (result.MessageType != WebSocketMessageType.Text) continue;
                try
                {
                    if (JsonSerializer.Deserialize<ViewerEvent>(message.GetBuffer().AsSpan(0, (int)message.Length), CalveTiaJson.Options) is { } ev)
                        events.Add(ev, ct);
                }
                catch (JsonException) { }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
    }

    private void RunDesktopThread(ClientWebSocket ws, BlockingCollection<ViewerEvent> events, CancellationToken ct)
    {
        // Per-monitor awareness makes monitor rectangles, the grab and pointer positions physical pixels.
        NativeMethods.SetThreadDpiAwarenessContext(NativeMethods.PerMonitorAwareV2);
        using var desktop = new InputDesktop();
        using var capture = new ScreenCapture();
        var input = new InputInjector();
        var sending = Task.CompletedTask;
        int quality = 70, fps = 15, monitor = -1;
        var keyframe = true;
        var failing = false;
        var monitors = ScreenCapture.Monitors();
        var area = ScreenCapture.VirtualScreen;

        try
        {
            SendEvent(new AgentEvent
            {
                T = "info",
                Machine = Environment.MachineName,
                Version = AppVersion.Current,
                Elevated = Environment.IsPrivilegedProcess,
                Monitors = monitors,
            });

            while (true)
            {
                var due = Environment.TickCount64 + 1000 / fps;
                if (desktop.Follow())
                {
                    keyframe = true;
                    SendEvent(new AgentEvent { T = "desk", DesktopName = desktop.Name });
                }
                area = monitor >= 0 && monitor < monitors.Count
                    ? new Rectangle(monitors[monitor].Left, monitors[monitor].Top, monitors[monitor].Width, monitors[monitor].Height)
                    : ScreenCapture.VirtualScreen;
                try
                {
                    var frame = capture.Next(area, quality, keyframe);
                    keyframe = failing = false;
                    if (frame is not null) Send(frame, WebSocketMessageType.Binary);
                }
                catch (ExternalException ex)
                {
                    // Logged once per run of failures (a locked or switching desktop can fail for long).
                    if (!failing) _log(string.Format(Strings.AgentSession_CaptureFailedRetry, ex.Message));
                    failing = keyframe = true;
                    due = Environment.TickCount64 + 1000;
                }

                // Input is applied while waiting for the next frame and for the previous send, so
                // the pointer does not lag behind a slow link.
                while (Environment.TickCount64 < due || !sending.IsCompleted)
                {
                    if (events.TryTake(out var ev, (int)Math.Clamp(due - Environment.TickCount64, 5, 1000), ct))
                        Apply(ev);
                }
            }
        }
        finally
        {
            input.ReleaseAll();
        }

        void Apply(ViewerEvent ev)
        {
            switch (ev.T)
            {
                case "mm": input.MoveTo(ev.X ?? 0, ev.Y ?? 0, area); break;
                case "md" or "mu": input.Button(ev.Button ?? 0, ev.T == "md", ev.X ?? 0, ev.Y ?? 0, area); break;
                case "mw": input.Scroll(ev.Dy ?? 0); break;
                case "kd" or "ku": input.Key(ev.Code, ev.T == "kd"); break;
                case "rel": input.ReleaseAll(); break;
                case "cfg":
                    quality = Math.Clamp(ev.Quality ?? quality, 1, 100);
                    fps = Math.Clamp(ev.Fps ?? fps, 1, 60);
                    monitor = ev.Monitor ?? monitor;
                    keyframe = true;
                    break;
                case "rkf": keyframe = true; break;
            }
        }

        void SendEvent(AgentEvent ev) => Send(JsonSerializer.SerializeToUtf8Bytes(ev, CalveTiaJson.Options), WebSocketMessageType.Text);

        // ClientWebSocket allows one send in flight; waiting for the previous one also paces frames to the link.
        void Send(byte[] data, WebSocketMessageType type)
        {
            sending.GetAwaiter().GetResult();
            sending = ws.SendAsync(data, type, true, ct);
        }
    }
}
