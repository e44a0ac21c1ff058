/*
 * Hosts the server stub inside the test process and gives tests helpers to register accounts and
 * devices, run control channels, send bearer requests and poll for conditions. Each StandIn
 * deletes the identity, settings and password files first, so a test starts from nothing. Channels
 * started here share one cancellation source, which DisposeAsync cancels before shutting down the
 * web app.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using CalveTia.App.Agent;
using CalveTia.App.Config;
using CalveTia.App.Identity;
using CalveTia.App.Net;
using CalveTia.Contracts;
using CalveTia.ServerStub;
using Microsoft.AspNetCore.Builder;
using Xunit;

// Every test shares AppPaths.DataDirectory, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalveTia.Tests;

/// <summary>The server stand-in in this process on a free loopback port, over a clean data folder.</summary>
public sealed class StandIn : IAsyncDisposable
{
    /// <summary>
    /// The one account password used by CreateAccountAsync and by tests that sign in or link
    /// devices.
    /// </summary>
    public const string Password = "correct-horse";

    private readonly WebApplication _app;
    /// <summary>
    /// Shared by every channel from StartChannelAsync so disposal can stop them all at once.
    /// </summary>
    private readonly CancellationTokenSource _channels = new();

    public StubStore Store { get; } = new();
    public AppSettings Settings { get; }
    public HttpClient Http { get; }

    private StandIn()
    {
        // Removes state left by earlier tests. File.Delete does not throw for a file that does not
        // exist.
        foreach (var file in new[] { AppPaths.IdentityFile, AppPaths.SettingsFile, Path.Combine(AppPaths.DataDirectory, "access-password.json") })
            File.Delete(file);
        // Port 0 lets the OS choose a free port; the real address is read from Urls after start.
        _app = ServerStub.ServerStub.Build(["--urls", "http://127.0.0.1:0"], Store);
        // Blocks because a constructor cannot await, and Urls only shows the bound port once
        // started.
        _app.StartAsync().GetAwaiter().GetResult();
        Settings = new AppSettings { ServerUrl = _app.Urls.First() };
        Http = new HttpClient { BaseAddress = Settings.ServerHttpBase };
    }

    public static StandIn Start() => new();

    public async Task CreateAccountAsync(string username)
    {
        var response = await Http.PostAsJsonAsync("api/auth/register", new RegisterAccountRequest(username, username + "@example.com", Password));
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Registers a device as AppState does; saving it spares a new AppState IdentityStore's 15 s wait for a
    /// missing file.
    /// </summary>
    public async Task<DeviceIdentity> RegisterDeviceAsync(bool save)
    {
        using var api = new ApiClient(Settings);
        // A random six-character suffix keeps machine names distinct. Value! expects registration
        // to succeed.
        var registered = (await api.RegisterAsync("machine-" + Guid.NewGuid().ToString("N")[..6], null, default)).Value!;
        var identity = new DeviceIdentity { DeviceCode = registered.DeviceCode, DeviceSecret = registered.DeviceSecret };
        if (save) new IdentityStore().Save(identity);
        return identity;
    }

    /// <summary>Runs a real control channel for the device until the stand-in is disposed, once it is online.</summary>
    public async Task<ControlChannelClient> StartChannelAsync(DeviceIdentity identity)
    {
        var channel = new ControlChannelClient(Settings, identity, new AccessPasswordStore(), _ => { });
        var online = new TaskCompletionSource();
        // TrySetResult ignores later ups, so reconnects after the first do not throw.
        channel.OnlineChanged += up => { if (up) online.TrySetResult(); };
        // Left unawaited; it runs until _channels is cancelled in DisposeAsync.
        _ = channel.RunForeverAsync(_channels.Token);
        // Throws TimeoutException if the channel is not online within 10 seconds.
        await online.Task.WaitAsync(TimeSpan.FromSeconds(10));
        return channel;
    }

    public async Task<HttpResponseMessage> SendAsBearerAsync(HttpMethod method, string path, string token, object? body = null)
    {
        // A null body sends no content at all rather than a JSON null.
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await Http.SendAsync(request);
    }

    /// <summary>
    /// Polls every 50 ms. The condition is checked before the deadline, so one that becomes true
    /// just at the limit still passes. Otherwise it throws TimeoutException.
    /// </summary>
    public static async Task EventuallyAsync(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Channels are cancelled first so their loops end on cancellation before the server they
        // talk to shuts down.
        await _channels.CancelAsync();
        Http.Dispose();
        await _app.DisposeAsync();
    }
}
