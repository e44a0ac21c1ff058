/*
 * Opens a WebSocket to the relay's viewer path, then loops receiving whole messages. Text messages
 * are routed by their "t" field to the state, info and desktop events, and binary messages go to
 * FrameReceived once the header is split off. ConnectAsync must finish before RunAsync or
 * SendAsync can do anything useful. Sends from any caller pass through a one-slot gate, and Closed
 * is raised with a reason each time RunAsync ends.
 */
using System.Net.WebSockets;
using System.Text.Json;
using CalveTia.App.Resources;
using CalveTia.Contracts;

namespace CalveTia.App.Viewer;

/// <summary>
/// Client side of the relayed viewer session: connects to the relay's viewer
/// path and demultiplexes the stream — text control messages (server state,
/// info, desktop changes), binary frames by their 16-byte header.
/// </summary>
public sealed class ViewerSession : IDisposable
{
    private readonly Uri _serverWsBase;
    private readonly string _viewerPath;
    private readonly ClientWebSocket _ws;
    /// <summary>
    /// Holds at most one send at a time, because ClientWebSocket allows only one outstanding send.
    /// </summary>
    private readonly SemaphoreSlim _sendGate;

    public ViewerSession(Uri serverWsBase, string viewerPath)
    {
        _serverWsBase = serverWsBase;
        _viewerPath = viewerPath;
        _ws = new ClientWebSocket();
        _sendGate = new SemaphoreSlim(1, 1);
    }

    public event Action<string>? StateChanged;
    public event Action<AgentEvent>? InfoReceived;
    public event Action<string>? DesktopChanged;
    public event Action<FrameHeader, byte[]>? FrameReceived;
    /// <summary>The string is a user-visible reason.</summary>
    public event Action<string>? Closed;

    public async Task ConnectAsync(CancellationToken ct)
    {
        // One keepalive policy across every WebSocket in the process.
        _ws.Options.KeepAliveInterval = Protocol.KeepAliveInterval;
        // The viewer path is resolved against the base URI, so a relative path replaces the base's
        // last segment unless the base ends in a slash.
        await _ws.ConnectAsync(new Uri(_serverWsBase, _viewerPath), ct);
    }

    /// <summary>Receives until the relay closes or disconnects; raises Closed with the reason.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // Messages larger than 64 KiB arrive over several receives and are collected in ms.
        var buffer = new byte[64 * 1024];
        // Fragments are reassembled into one buffered message.
        using var ms = new MemoryStream();
        var closeReason = Strings.ViewerSession_ClosedDefault;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Clears the previous message but keeps the stream's capacity for reuse.
                ms.SetLength(0);

                WebSocketReceiveResult result;
                do
                {
                    result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // The relay's close description wins when it is non-empty; otherwise the
                        // default reason stays.
                        closeReason = string.IsNullOrEmpty(_ws.CloseStatusDescription)
                            ? closeReason : _ws.CloseStatusDescription;
                        return;
                    }
                    // Checked before writing, so with 16 MiB already buffered, any further chunk
                    // ends the session instead of growing the stream.
                    if (ms.Length + result.Count > 16 * 1024 * 1024)
                    {
                        closeReason = Strings.ViewerSession_FrameTooLarge;
                        return;
                    }
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                if (result.MessageType == WebSocketMessageType.Text)
                {
                    // GetBuffer avoids a copy, but the slice must stop at Length because the
                    // underlying array can be longer.
                    HandleText(ms.GetBuffer().AsSpan(0, (int)ms.Length));
                }
                else
                {
                    // Copies the bytes because subscribers receive the payload while ms is reused
                    // for the next message.
                    HandleBinary(ms.ToArray());
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation from this token counts as a client close; other
            // OperationCanceledExceptions propagate after Closed is raised.
            closeReason = Strings.ViewerSession_ClosedByClient;
        }
        catch (WebSocketException ex)
        {
            closeReason = string.Format(Strings.ViewerSession_ConnectionError, ex.Message);
        }
        finally
        {
            // Runs on every exit, including the early returns, so subscribers always learn the
            // latest reason.
            Closed?.Invoke(closeReason);
        }
    }

    private void HandleText(ReadOnlySpan<byte> json)
    {
        // A JsonException is swallowed, so one malformed control message does not end the receive
        // loop.
        try
        {
            using var doc = JsonDocument.Parse(json.ToArray());
            // A missing "t" gives null, which matches no case, and the message is ignored.
            var type = doc.RootElement.TryGetProperty("t", out var tEl) ? tEl.GetString() : null;

            switch (type)
            {
                case "srv":
                    if (doc.RootElement.TryGetProperty("state", out var stateEl))
                        StateChanged?.Invoke(stateEl.GetString() ?? "");
                    break;
                case "info":
                    // Info messages use the agent's event vocabulary.
                    if (JsonSerializer.Deserialize<AgentEvent>(json, CalveTiaJson.Options) is { } info)
                        InfoReceived?.Invoke(info);
                    break;
                case "desk":
                    if (JsonSerializer.Deserialize<AgentEvent>(json, CalveTiaJson.Options)?.DesktopName is { } desk)
                        DesktopChanged?.Invoke(desk);
                    break;
            }
        }
        catch (JsonException) { }
    }

    private void HandleBinary(byte[] data)
    {
        // Data too short for the header, or rejected by TryRead, is dropped without notice.
        if (!FrameHeader.TryRead(data, out var header)) return;
        // Keep only the payload past the fixed 16-byte header.
        var payload = data[FrameHeader.Size..];
        FrameReceived?.Invoke(header, payload);
    }

    public async Task SendAsync(ViewerEvent ev, CancellationToken ct = default)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(ev, CalveTiaJson.Options);
        await _sendGate.WaitAsync(ct);
        try
        {
            // When the socket is not open, the event is dropped silently rather than failing.
            if (_ws.State == WebSocketState.Open)
                await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, endOfMessage: true, ct);
        }
        catch (WebSocketException) { }
        finally { _sendGate.Release(); }
    }

    public async Task CloseAsync()
    {
        try
        {
            // Bounds the close handshake to two seconds; any failure is ignored.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "session ended", cts.Token);
        }
        catch { }
    }

    public void Dispose() => _ws.Dispose();
}
