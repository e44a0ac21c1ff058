// Stand-in for the vendor server's agent control channel and its viewer/agent session relay.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using CalveTia.Contracts;

namespace CalveTia.ServerStub;

internal sealed class ControlChannel(WebSocket socket)
{
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<ControlMessage?>> _pending = new();

    public async Task<bool> SendAsync(ControlMessage message)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, CalveTiaJson.Options);
        await _sendGate.WaitAsync();
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            return true;
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
        finally { _sendGate.Release(); }
    }

    /// <summary>Null when the agent does not answer in time or its channel goes first.</summary>
    public async Task<ControlMessage?> AskAsync(ControlMessage question, TimeSpan timeout)
    {
        var id = question.Id!.Value;
        var answer = new TaskCompletionSource<ControlMessage?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = answer;
        try
        {
            return await SendAsync(question) ? await answer.Task.WaitAsync(timeout) : null;
        }
        catch (TimeoutException) { return null; }
        finally { _pending.TryRemove(id, out _); }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer.AsMemory(), ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                if (result.MessageType == WebSocketMessageType.Text) Answer(message.ToArray());
                message.SetLength(0);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            foreach (var pending in _pending.Values) pending.TrySetResult(null);
        }
    }

    public void Abort() => socket.Abort();

    private void Answer(byte[] json)
    {
        ControlMessage? message;
        try { message = JsonSerializer.Deserialize<ControlMessage>(json, CalveTiaJson.Options); }
        catch (JsonException) { return; }
        if (message is { T: "verify-result" or "exec-result", Id: { } id } && _pending.TryRemove(id, out var pending))
            pending.TrySetResult(message);
    }
}

internal sealed class RelaySession(string deviceCode, DateTime expiresAtUtc)
{
    private static readonly byte[] WaitingAgent = """{"t":"srv","state":"waiting-agent"}"""u8.ToArray();
    private static readonly byte[] Connected = """{"t":"srv","state":"connected"}"""u8.ToArray();
    private static readonly TimeSpan CloseGrace = TimeSpan.FromSeconds(2);

    private readonly TaskCompletionSource<WebSocket> _agent = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _viewerClaimed, _agentClaimed;

    public Guid Id { get; } = Guid.NewGuid();
    public string DeviceCode { get; } = deviceCode;
    public DateTime ExpiresAtUtc { get; } = expiresAtUtc;
    public bool BothConnected => _viewerClaimed == 1 && _agent.Task.IsCompleted && !_done.Task.IsCompleted;
    public bool Done => _done.Task.IsCompleted;

    /// <summary>Each side may connect once, so nobody can join or take over a running session.</summary>
    public bool TryClaim(bool viewer) => Interlocked.Exchange(ref viewer ? ref _viewerClaimed : ref _agentClaimed, 1) == 0;

    /// <summary>
    /// The viewer's request does all the pumping; the agent's only keeps its socket open until the session ends,
    /// and nothing reads the agent before the viewer is there, so what it sends first waits in its socket.
    /// </summary>
    public async Task RunAsync(bool viewer, WebSocket socket, CancellationToken ct)
    {
        if (!viewer)
        {
            _agent.TrySetResult(socket);
            try { await _done.Task.WaitAsync(ct); } catch (OperationCanceledException) { }
            return;
        }

        try
        {
            if (!_agent.Task.IsCompleted) await socket.SendAsync(WaitingAgent, WebSocketMessageType.Text, true, ct);
            var agent = await _agent.Task.WaitAsync(ct);
            await socket.SendAsync(Connected, WebSocketMessageType.Text, true, ct);

            // Not cancelled by ct: the viewer's request ends as soon as its side closes, which must not cut the
            // agent off before it has had its close; on shutdown the agent's request ends and takes both pumps down.
            var toAgent = PumpAsync(socket, agent);
            var toViewer = PumpAsync(agent, socket);
            var first = await Task.WhenAny(toAgent, toViewer);
            var (status, description) = await first;
            // One side's close (or failure) ends both, and the other side learns why.
            await CloseAsync(socket, status, description);
            await CloseAsync(agent, status, description);
            await Task.WhenAny(first == toAgent ? toViewer : toAgent, Task.Delay(CloseGrace, CancellationToken.None));
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        finally { _done.TrySetResult(); }
    }

    private static async Task<(WebSocketCloseStatus, string?)> PumpAsync(WebSocket from, WebSocket to)
    {
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var result = await from.ReceiveAsync(buffer.AsMemory(), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                    return (from.CloseStatus ?? WebSocketCloseStatus.NormalClosure, from.CloseStatusDescription);
                // Fragments go on as they came, so text stays text and binary stays binary.
                await to.SendAsync(buffer.AsMemory(0, result.Count), result.MessageType, result.EndOfMessage, CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            return (WebSocketCloseStatus.EndpointUnavailable, "The other side of the session went away.");
        }
    }

    private static async Task CloseAsync(WebSocket socket, WebSocketCloseStatus status, string? description)
    {
        if (socket.State is not (WebSocketState.Open or WebSocketState.CloseReceived)) return;
        try
        {
            using var timeout = new CancellationTokenSource(CloseGrace);
            await socket.CloseOutputAsync(status, description, timeout.Token);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException) { }
    }
}
