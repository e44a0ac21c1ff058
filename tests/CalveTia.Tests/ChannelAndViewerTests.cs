using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using CalveTia.App.Agent;
using CalveTia.App.Identity;
using CalveTia.App.Viewer;
using CalveTia.Contracts;
using Xunit;

namespace CalveTia.Tests;

public sealed class ChannelAndViewerTests
{
    [Fact]
    public async Task Viewer_reports_relay_states_receives_frames_and_sends_events_to_the_agent_side()
    {
        await using var standIn = StandIn.Start();
        var device = await standIn.RegisterDeviceAsync(save: false);
        // OpenSession yields a pair of paths for the same session; the first element is unused
        // here, and the viewer and agent sockets meet through the other two.
        var (_, viewerPath, agentPath) = standIn.Store.OpenSession(device.DeviceCode);
        using var viewer = new ViewerSession(standIn.Settings.ServerWsBase, viewerPath);
        // A ConcurrentQueue because StateChanged is raised from the receive loop while the test
        // thread reads it.
        var states = new ConcurrentQueue<string>();
        AgentEvent? info = null;
        (FrameHeader Header, byte[] Payload)? frame = null;
        viewer.StateChanged += states.Enqueue;
        viewer.InfoReceived += e => info = e;
        viewer.FrameReceived += (h, p) => frame = (h, p);
        using var cts = new CancellationTokenSource();

        await viewer.ConnectAsync(cts.Token);
        // Not awaited yet: it keeps receiving until cts is cancelled at the end.
        var run = viewer.RunAsync(cts.Token);
        // Waiting for this state before the agent connects makes the later "connected" a distinct
        // transition rather than the first state seen.
        await StandIn.EventuallyAsync(() => states.Contains("waiting-agent"));

        // This test plays the agent side, which is Windows-only capture code in the app.
        using var agent = new ClientWebSocket();
        await agent.ConnectAsync(new Uri(standIn.Settings.ServerWsBase, agentPath), cts.Token);
        await StandIn.EventuallyAsync(() => states.Contains("connected"));
        var infoJson = JsonSerializer.SerializeToUtf8Bytes(new AgentEvent { T = "info", Machine = "PC-1", Monitors = [new MonitorInfo(0, 0, 0, 800, 600, true)] }, CalveTiaJson.Options);
        await agent.SendAsync(infoJson, WebSocketMessageType.Text, true, cts.Token);
        // Header plus three payload bytes; only the last is set, so the expected payload {0, 0, 7}
        // shows the viewer passes on exactly the bytes after FrameHeader.Size.
        var bytes = new byte[FrameHeader.Size + 3];
        new FrameHeader(10, 20, 800, 600).Write(bytes);
        bytes[^1] = 7;
        await agent.SendAsync(bytes, WebSocketMessageType.Binary, true, cts.Token);
        // Info comes as a Text message and the frame as a Binary one; both must have been
        // dispatched before asserting.
        await StandIn.EventuallyAsync(() => frame is not null && info is not null);

        Assert.Equal("PC-1", info!.Machine);
        Assert.Equal(new FrameHeader(10, 20, 800, 600), frame!.Value.Header);
        Assert.Equal(new byte[] { 0, 0, 7 }, frame.Value.Payload);

        await viewer.SendAsync(new ViewerEvent { T = "mm", X = 0.5, Y = 0.25 });
        var buffer = new byte[1024];
        // A single ReceiveAsync expects the serialized event to arrive as one message within 1024
        // bytes.
        var received = await agent.ReceiveAsync(buffer, cts.Token);
        var ev = JsonSerializer.Deserialize<ViewerEvent>(buffer.AsSpan(0, received.Count), CalveTiaJson.Options)!;
        Assert.Equal(("mm", 0.5, 0.25), (ev.T, ev.X, ev.Y));

        // Cancelling ends RunAsync, and awaiting it surfaces any exception from the receive loop.
        cts.Cancel();
        await run;
    }

    [Fact]
    public async Task Channel_with_a_wrong_secret_never_goes_online_and_logs_the_error()
    {
        await using var standIn = StandIn.Start();
        var device = await standIn.RegisterDeviceAsync(save: false);
        // Keeps the real device code but pairs it with a secret the server never issued, so
        // authentication fails.
        var forged = new DeviceIdentity { DeviceCode = device.DeviceCode, DeviceSecret = "forged" };
        var log = new List<string>();
        var channel = new ControlChannelClient(standIn.Settings, forged, new AccessPasswordStore(), m => { lock (log) log.Add(m); });
        bool online = false;
        // The |= latches: one brief true at any point would make the assertion fail.
        channel.OnlineChanged += up => online |= up;
        using var cts = new CancellationTokenSource();

        var run = channel.RunForeverAsync(cts.Token);
        // Stops as soon as the first error is logged; the channel would otherwise keep retrying.
        await StandIn.EventuallyAsync(() => { lock (log) return log.Count > 0; });
        cts.Cancel();
        await run;

        Assert.False(online);
        Assert.Contains("401", log[0]);
    }

    [Fact]
    public async Task Channel_reports_the_loss_of_the_server_and_keeps_trying()
    {
        // Not declared with await using, because the test disposes it midway to take the server
        // away.
        var standIn = StandIn.Start();
        var device = await standIn.RegisterDeviceAsync(save: false);
        var log = new List<string>();
        var channel = new ControlChannelClient(standIn.Settings, device, new AccessPasswordStore(), m => { lock (log) log.Add(m); });
        var changes = new ConcurrentQueue<bool>();
        channel.OnlineChanged += changes.Enqueue;
        using var cts = new CancellationTokenSource();
        var run = channel.RunForeverAsync(cts.Token);
        await StandIn.EventuallyAsync(() => changes.Contains(true));

        await standIn.DisposeAsync();

        // Connected, then the loss, then a refused retry after the first delay.
        await StandIn.EventuallyAsync(() => { lock (log) return log.Count >= 3; });
        // Exactly one up and one down: the refused retry must not raise another change.
        Assert.Equal([true, false], changes);
        cts.Cancel();
        await run;
    }

    [Fact]
    public async Task Channel_answers_a_fixed_password_without_using_up_the_rotating_one()
    {
        await using var standIn = StandIn.Start();
        await standIn.CreateAccountAsync("alice");
        standIn.Store.GrantLicense("alice");
        var viewerDevice = await standIn.RegisterDeviceAsync(save: false);
        var target = await standIn.RegisterDeviceAsync(save: false);
        var passwords = new AccessPasswordStore();
        // Captured before the connection so it can be compared afterwards; a fixed-password login
        // must leave this value in place.
        var rotating = passwords.RegenerateRotating();
        passwords.SetFixed("fixed-password");
        using var api = new CalveTia.App.Net.ApiClient(standIn.Settings);
        await api.LinkAsync(viewerDevice, "alice", StandIn.Password, null, null, default);
        // Turns on password-based connection for the target, which the challenge below needs.
        await api.SetAccessPasswordEnabledAsync(target, true, default);
        var channel = await standIn.StartChannelAsync(target);
        bool started = false;
        channel.SessionStarted += () => started = true;

        // The first step returns a verification id; the second answers it with the fixed password.
        var challenge = await api.ConnectWithDevicePasswordAsync(target.DeviceCode, viewerDevice, default);
        var connect = await api.VerifyDevicePasswordAsync(challenge.Value!.VerificationId, "fixed-password", default);

        Assert.True(connect.Success);
        // SessionStarted is raised on the target's channel, showing the server handed the session
        // over.
        await StandIn.EventuallyAsync(() => started);
        Assert.Equal(rotating, passwords.TryGetCurrentRotatingPlainText());
    }
}
