using System.Net.Http.Json;
using CalveTia.App.Identity;
using CalveTia.App.Net;
using CalveTia.App.UI;
using CalveTia.Contracts;
using Xunit;

namespace CalveTia.Tests;

public sealed class AppStateJobTests
{
    [Fact]
    public async Task Registration_saves_the_identity_turns_the_password_on_and_goes_online()
    {
        await using var standIn = StandIn.Start();
        using var state = new AppState(standIn.Settings);
        using var cts = new CancellationTokenSource();
        var run = state.RunAsync(cts.Token);

        await StandIn.EventuallyAsync(() => state.Status == ConnectionStatus.Connected);

        using (var restarted = new AppState(standIn.Settings))
            Assert.Equal(state.DeviceCode, restarted.DeviceCode);
        Assert.NotNull(state.CurrentAccessPassword);
        using var api = new ApiClient(standIn.Settings);
        Assert.True((await api.GetMeAsync(state.Identity!, default)).Value!.AccessPasswordEnabled);
        cts.Cancel();
        await run;
    }

    [Fact]
    public async Task Device_password_regenerates_and_is_removed_on_both_sides()
    {
        await using var standIn = StandIn.Start();
        var identity = await standIn.RegisterDeviceAsync(save: true);
        using var state = new AppState(standIn.Settings);

        await state.RegenerateAccessPasswordAsync(default);
        var first = state.CurrentAccessPassword!;
        await state.RegenerateAccessPasswordAsync(default);

        Assert.NotEqual(first, state.CurrentAccessPassword);
        Assert.Equal(AccessPasswordKind.None, new AccessPasswordStore().Verify(first));
        Assert.Equal(AccessPasswordKind.Rotating, new AccessPasswordStore().Verify(state.CurrentAccessPassword));

        Assert.True((await state.RemoveAccessPasswordAsync(default)).Success);
        Assert.Null(state.CurrentAccessPassword);
        using var api = new ApiClient(standIn.Settings);
        Assert.False((await api.GetMeAsync(identity, default)).Value!.AccessPasswordEnabled);
    }

    [Fact]
    public async Task Login_links_the_device_lists_devices_and_logout_unlinks()
    {
        await using var standIn = StandIn.Start();
        await standIn.CreateAccountAsync("alice");
        await standIn.RegisterDeviceAsync(save: true);
        using var state = new AppState(standIn.Settings);

        Assert.Equal("not_logged_in", (await state.ListDevicesAsync(default)).ErrorCode);
        var wrong = await state.LoginAsync("alice", "not-the-password", null, default);
        Assert.Equal("invalid_credentials", wrong.Error);
        Assert.False(state.IsLinked);

        Assert.True((await state.LoginAsync("alice", StandIn.Password, null, default)).Success);
        Assert.True(state.IsLinked);
        Assert.Equal("alice", state.OwnerUsername);
        Assert.NotNull(state.LicenseStatusText);
        Assert.True(state.LicenseExpired);
        Assert.Equal(state.DeviceCode, Assert.Single((await state.ListDevicesAsync(default)).Value!).DeviceCode);

        await state.LogoutAsync(default);
        Assert.False(state.IsLinked);
        Assert.Null(new IdentityStore().Load()!.OwnerUsername);
    }

    [Fact]
    public async Task Connecting_needs_an_account_and_a_licence_and_uses_up_the_rotating_password()
    {
        await using var standIn = StandIn.Start();
        await standIn.CreateAccountAsync("alice");
        await standIn.RegisterDeviceAsync(save: true);
        using var state = new AppState(standIn.Settings);
        var target = await standIn.RegisterDeviceAsync(save: false);
        var channel = await standIn.StartChannelAsync(target);
        string? rotated = null;
        channel.AccessPasswordRotated += p => rotated = p;
        var password = new AccessPasswordStore().RegenerateRotating();
        using var api = new ApiClient(standIn.Settings);
        await api.SetAccessPasswordEnabledAsync(target, true, default);

        Assert.Equal("no_account_linked", (await state.ConnectWithDevicePasswordAsync(target.DeviceCode, default)).ErrorCode);
        await state.LoginAsync("alice", StandIn.Password, null, default);
        Assert.Equal("license_required", (await state.ConnectWithDevicePasswordAsync(target.DeviceCode, default)).ErrorCode);

        standIn.Store.GrantLicense("alice");
        var challenge = await state.ConnectWithDevicePasswordAsync(target.DeviceCode, default);
        Assert.Equal("wrong_password", (await state.SubmitDevicePasswordAsync(challenge.Value!.VerificationId, "WRONG123", default)).ErrorCode);
        challenge = await state.ConnectWithDevicePasswordAsync(target.DeviceCode, default);
        var connect = await state.SubmitDevicePasswordAsync(challenge.Value!.VerificationId, password, default);

        Assert.True(connect.Success);
        Assert.False(string.IsNullOrEmpty(connect.Value!.ViewerWebSocketPath));
        await StandIn.EventuallyAsync(() => rotated is not null);
        Assert.NotEqual(password, rotated);
        Assert.Equal(AccessPasswordKind.None, new AccessPasswordStore().Verify(password));
    }

    [Fact]
    public async Task Idle_licence_activation_is_refused()
    {
        await using var standIn = StandIn.Start();
        await standIn.RegisterDeviceAsync(save: true);
        using var state = new AppState(standIn.Settings);

        var result = await state.ActivateIdleLicenseAsync(default);

        Assert.False(result.Success);
        Assert.Equal("license_activation_refused", result.ErrorCode);
    }

    [Fact]
    public async Task Install_as_service_clears_the_fixed_password_when_the_server_cannot_be_told()
    {
        var standIn = StandIn.Start();
        await standIn.RegisterDeviceAsync(save: true);
        using var state = new AppState(standIn.Settings);
        await standIn.DisposeAsync();

        var (success, message) = await state.InstallAsServiceAsync("fixed-password", default);

        Assert.False(success);
        Assert.False(string.IsNullOrEmpty(message));
        Assert.False(state.HasFixedAccessPassword);
    }

    [Fact]
    public async Task A_command_sent_to_a_device_comes_back_as_an_exec_result()
    {
        await using var standIn = StandIn.Start();
        await standIn.CreateAccountAsync("alice");
        var device = await standIn.RegisterDeviceAsync(save: false);
        using var api = new ApiClient(standIn.Settings);
        await api.LinkAsync(device, "alice", StandIn.Password, null, null, default);
        await standIn.StartChannelAsync(device);
        var token = (await api.LoginAsync("alice", StandIn.Password, null, default)).Value!.AccessToken;

        var response = await standIn.SendAsBearerAsync(HttpMethod.Post, $"api/devices/{device.DeviceCode}/exec", token, new ExecRequest("Get-Date"));
        var result = await response.Content.ReadFromJsonAsync<ExecResult>();

        // No PowerShell on this machine: the answer carries why it could not start.
        Assert.True(response.IsSuccessStatusCode);
        Assert.Null(result!.ExitCode);
        Assert.Contains("powershell", result.StdErr);
        Assert.False(result.TimedOut);
    }
}
