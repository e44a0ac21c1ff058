using System.Diagnostics;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using CalveTia.App.Config;
using CalveTia.App.Diagnostics;
using CalveTia.App.Identity;
using CalveTia.Contracts;
using Strings = CalveTia.App.Resources.Strings;

namespace CalveTia.App.Agent;

/// <summary>
/// The agent's one WebSocket to the server. It carries device-password checks, session starts and commands,
/// and is reopened after every loss until the app or the service stops.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ControlChannelClient
{
    /// <summary>Per stream, so a chatty command cannot flood the channel or the server.</summary>
    private const int OutputCap = 64 * 1024;
    private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaxRetryDelay = TimeSpan.FromSeconds(60);

    private readonly AppSettings _settings;
    private readonly DeviceIdentity _identity;
    private readonly AccessPasswordStore _accessPasswords;
    private readonly Action<string> _log;
    // ClientWebSocket allows one send in flight; answers come from several handler tasks at once.
    private readonly SemaphoreSlim _sendGate = new(1, 1);

    public event Action<bool>? OnlineChanged;
    public event Action? SessionStarted;
    public event Action<string>? AccessPasswordRotated;

    public ControlChannelClient(AppSettings settings, DeviceIdentity identity, AccessPasswordStore accessPasswords, Action<string> log)
    {
        _settings = settings;
        _identity = identity;
        _accessPasswords = accessPasswords;
        _log = log;
    }

    /// <summary>Returns only when ct is cancelled; every failure leads to another attempt after a growing delay.</summary>
    public async Task RunForeverAsync(CancellationToken ct)
    {
        var delay = FirstRetryDelay;
        while (!ct.IsCancellationRequested)
        {
            using var ws = new ClientWebSocket();
            ws.Options.KeepAliveInterval = Protocol.KeepAliveInterval;
            ws.Options.SetRequestHeader("X-Device-Code", _identity.DeviceCode);
            ws.Options.SetRequestHeader("X-Device-Secret", _identity.DeviceSecret);
            bool online = false;
            string reason;
            try
            {
                await ws.ConnectAsync(new Uri(_settings.ServerWsBase, "ws/agent"), ct);
                online = true;
                delay = FirstRetryDelay;
                _log(Strings.ControlChannel_Connected);
                OnlineChanged?.Invoke(true);
                await ReceiveLoopAsync(ws, ct);
                reason = ws.CloseStatusDescription ?? ws.CloseStatus?.ToString() ?? "";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                reason = "";
            }
            catch (Exception ex) when (ex is WebSocketException or HttpRequestException or IOException)
            {
                reason = ex.Message;
            }

            if (online) OnlineChanged?.Invoke(false);
            if (ct.IsCancellationRequested) break;

            _log(string.Format(Strings.ControlChannel_ConnectionError, reason, delay.TotalSeconds.ToString("0")));
            try { await Task.Delay(delay, ct); } catch (OperationCanceledException) { break; }
            delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, MaxRetryDelay.TotalSeconds));
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            ms.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close) return;
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);

            ControlMessage? message;
            try { message = JsonSerializer.Deserialize<ControlMessage>(ms.ToArray(), CalveTiaJson.Options); }
            catch (JsonException) { continue; }

            // Handled off the receive loop: a password hash or a command can take a while, and the channel
            // must keep answering meanwhile.
            if (message is not null)
                _ = Task.Run(() => HandleAsync(ws, message, ct), ct);
        }
    }

    private async Task HandleAsync(ClientWebSocket ws, ControlMessage message, CancellationToken ct)
    {
        switch (message.T)
        {
            case "verify":
                // Only the verdict goes back; the candidate is checked here and never stored or sent on.
                var kind = _accessPasswords.Verify(message.Password);
                await SendAsync(ws, new ControlMessage
                {
                    T = "verify-result",
                    Id = message.Id,
                    Verified = kind != AccessPasswordKind.None,
                    Rotating = kind == AccessPasswordKind.Rotating
                }, ct);
                break;
            case "session" when message.AgentPath is not null:
                StartSession(message.AgentPath, message.Rotating == true, ct);
                break;
            case "exec" when message.Exec is not null:
                var result = await ExecAsync(message.Exec, ct);
                await SendAsync(ws, new ControlMessage { T = "exec-result", Id = message.Id, Result = result }, ct);
                break;
        }
    }

    private void StartSession(string agentPath, bool openedWithRotating, CancellationToken ct)
    {
        _log(Strings.ControlChannel_SessionStarting);
        SessionStarted?.Invoke();
        if (openedWithRotating)
        {
            // A rotating password opens one session only: the next admin needs the new one.
            AccessPasswordRotated?.Invoke(_accessPasswords.RegenerateRotating());
            _log(Strings.ControlChannel_AccessPasswordRotated);
        }

        // The session lives beside the channel: its failure is logged and never ends the channel.
        _ = Task.Run(async () =>
        {
            try
            {
                await new AgentSession(new Uri(_settings.ServerWsBase, agentPath), _log).RunAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                CrashLog.Write(nameof(AgentSession), ex, isTerminating: false);
            }
        }, CancellationToken.None);
    }

    private async Task SendAsync(ClientWebSocket ws, ControlMessage message, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, CalveTiaJson.Options);
        await _sendGate.WaitAsync(ct);
        try
        {
            // An answer for a channel that has gone is dropped; the server times the request out.
            if (ws.State == WebSocketState.Open)
                await ws.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct);
        }
        catch (WebSocketException) { }
        finally { _sendGate.Release(); }
    }

    private static async Task<ExecResult> ExecAsync(ExecRequest request, CancellationToken ct)
    {
        // /s with the outer quotes hands cmd the command line untouched; PowerShell gets it encoded, so no
        // quoting rule of either shell can change it.
        var psi = request.Shell == "cmd"
            ? new ProcessStartInfo("cmd.exe", $"/d /s /c \"{request.Command}\"")
            : new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(request.Command)));
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;

        Process process;
        try
        {
            process = Process.Start(psi) ?? throw new InvalidOperationException(psi.FileName);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // The caller still gets an answer, with the reason, instead of a silent channel.
            return new ExecResult(null, null, ex.Message, TimedOut: false, Truncated: false);
        }

        using (process)
        {
            var stdout = ReadCappedAsync(process.StandardOutput);
            var stderr = ReadCappedAsync(process.StandardError);
            bool timedOut = false;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(request.TimeoutSeconds));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                timedOut = true;
                process.Kill(entireProcessTree: true);
            }

            var (outText, outCut) = await stdout;
            var (errText, errCut) = await stderr;
            return new ExecResult(timedOut ? null : process.ExitCode, outText, errText, timedOut, outCut || errCut);
        }
    }

    /// <summary>Keeps reading past the cap, so a child never blocks on a full pipe.</summary>
    private static async Task<(string Text, bool Cut)> ReadCappedAsync(StreamReader reader)
    {
        var text = new StringBuilder();
        var buffer = new char[4096];
        bool cut = false;
        int read;
        while ((read = await reader.ReadAsync(buffer)) > 0)
        {
            int take = Math.Min(read, OutputCap - text.Length);
            cut |= take < read;
            text.Append(buffer, 0, take);
        }
        return (text.ToString(), cut);
    }
}
