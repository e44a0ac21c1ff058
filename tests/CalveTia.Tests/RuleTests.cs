/*
 * Checks rules that need no live channel. These cover how ApiClient turns HTTP and network
 * failures into result objects, access-password kinds, settings defaults and persistence, and OS
 * culture matching. They also cover frame header encoding, request validation and crash log
 * appends. Several tests delete files under AppPaths before acting and read them back afterwards.
 * That only holds because the assembly runs tests one at a time.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using CalveTia.App.Config;
using CalveTia.App.Diagnostics;
using CalveTia.App.Identity;
using CalveTia.App.Net;
using CalveTia.Contracts;
using CalveTia.ServerStub;
using Xunit;

namespace CalveTia.Tests;

public sealed class RuleTests
{
    [Fact]
    public async Task ApiClient_turns_a_bare_error_status_and_a_missing_server_into_results()
    {
        await using var standIn = StandIn.Start();
        // The extra path segment makes every route miss, so the server gives a bare 404 with no
        // error body.
        using var wrongPath = new ApiClient(new AppSettings { ServerUrl = standIn.Settings.ServerHttpBase + "nowhere/" });
        var notFound = await wrongPath.RegisterAsync("pc", null, default);
        Assert.Equal("NotFound", notFound.ErrorCode);
        Assert.Equal("The server answered with an error (HTTP 404).", notFound.ErrorMessage);

        // Port 0 lets the OS pick a free port. Stopping the listener leaves that port with nothing
        // listening, so the connection is refused and reported as network_error.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var noServer = new ApiClient(new AppSettings { ServerUrl = $"http://127.0.0.1:{closedPort}/" });
        Assert.Equal("network_error", (await noServer.RegisterAsync("pc", null, default)).ErrorCode);
    }

    [Fact]
    public void Access_passwords_verify_by_kind_and_clearing_the_fixed_one_keeps_the_rotating_one()
    {
        // Starts from no stored passwords, so only the values set below exist.
        File.Delete(Path.Combine(AppPaths.DataDirectory, "access-password.json"));
        var store = new AccessPasswordStore();
        var rotating = store.RegenerateRotating();
        store.SetFixed("fixed-password");

        Assert.Equal(AccessPasswordKind.Rotating, store.Verify(rotating));
        Assert.Equal(AccessPasswordKind.Fixed, store.Verify("fixed-password"));
        Assert.Equal(AccessPasswordKind.None, store.Verify("something-else"));

        // Removes only the fixed password; the rotating one still verifies afterwards.
        store.ClearFixed();
        Assert.Equal(AccessPasswordKind.None, store.Verify("fixed-password"));
        Assert.Equal(AccessPasswordKind.Rotating, store.Verify(rotating));
    }

    [Fact]
    public void Settings_default_without_a_file_and_load_what_was_saved()
    {
        // With no settings file, Load falls back to defaults.
        File.Delete(AppPaths.SettingsFile);
        var defaults = AppSettings.Load();
        Assert.Equal(new Uri("https://vendor.example/"), defaults.ServerHttpBase);
        // The WebSocket base is derived from the HTTP base, so an https default yields wss.
        Assert.Equal("wss", defaults.ServerWsBase.Scheme);
        Assert.Equal(AppSettings.MatchOsCultureOrEnglish(CultureInfo.InstalledUICulture), defaults.PreferredLanguage);

        // Saved without a trailing slash; the loaded bases gain one, and http maps to ws.
        new AppSettings { ServerUrl = "http://127.0.0.1:5080", PreferredLanguage = "de" }.Save();
        var loaded = AppSettings.Load();
        // Deleted before the asserts, so a failing assert still leaves no settings behind.
        File.Delete(AppPaths.SettingsFile);

        Assert.Equal("de", loaded.PreferredLanguage);
        Assert.Equal(new Uri("http://127.0.0.1:5080/"), loaded.ServerHttpBase);
        Assert.Equal(new Uri("ws://127.0.0.1:5080/"), loaded.ServerWsBase);
    }

    /// <summary>
    /// An exact match is kept (ja). A regional culture falls back to its parent (de-DE to de).
    /// zh-CN maps to zh-Hans, and a culture with no match (ko-KR) gets en.
    /// </summary>
    [Theory]
    [InlineData("ja", "ja")]
    [InlineData("de-DE", "de")]
    [InlineData("zh-CN", "zh-Hans")]
    [InlineData("ko-KR", "en")]
    public void Os_culture_maps_to_itself_a_supported_parent_or_english(string culture, string expected)
        => Assert.Equal(expected, AppSettings.MatchOsCultureOrEnglish(new CultureInfo(culture)));

    [Fact]
    public void Frame_header_round_trips_and_a_short_buffer_is_refused()
    {
        // A buffer of exactly Size bytes is enough; one byte fewer is refused.
        var bytes = new byte[FrameHeader.Size];
        new FrameHeader(1, 2, 1920, 1080).Write(bytes);

        Assert.True(FrameHeader.TryRead(bytes, out var header));
        Assert.Equal(new FrameHeader(1, 2, 1920, 1080), header);
        Assert.False(FrameHeader.TryRead(new byte[FrameHeader.Size - 1], out _));
    }

    [Fact]
    public void Contracts_validate_as_their_comments_say()
    {
        // As the server checks a body: the attributes sit on the records' constructor parameters.
        static bool IsValid(object request) => RequestValidator.Validate(request).Count == 0;

        // The limits shown: the optional third login value accepts 10 characters and rejects 11. A
        // new password needs at least 8. A whitespace-only name fails. The device code must be 9
        // to 16 characters. The shell bash is refused. The timeout tops out at 600.
        Assert.True(IsValid(new LoginRequest("alice", "pw")));
        Assert.True(IsValid(new LoginRequest("alice", "pw", "1234567890")));
        Assert.False(IsValid(new LoginRequest("alice", "pw", "12345678901")));
        Assert.False(IsValid(new ChangePasswordRequest("old", "1234567")));
        Assert.True(IsValid(new ChangePasswordRequest("old", "12345678")));
        Assert.False(IsValid(new RenameDeviceRequest("   ")));
        Assert.False(IsValid(new ConnectWithDevicePasswordRequest("12345678")));
        Assert.True(IsValid(new ConnectWithDevicePasswordRequest("123456789")));
        Assert.False(IsValid(new ConnectWithDevicePasswordRequest(new string('1', 17))));
        Assert.False(IsValid(new ExecRequest("dir", Shell: "bash")));
        Assert.False(IsValid(new ExecRequest("dir", TimeoutSeconds: 601)));
        Assert.True(IsValid(new ExecRequest("dir", "cmd", 600)));
    }

    [Fact]
    public void Crash_log_appends_an_entry()
    {
        var path = Path.Combine(AppPaths.LogDirectory, "crash.log");
        // The prior length, or 0 when there is no file, marks where this test's entry begins.
        var before = File.Exists(path) ? File.ReadAllText(path).Length : 0;

        CrashLog.Write("RuleTests", new InvalidOperationException("boom"), isTerminating: false);

        // Slices off earlier entries so only text written by this call is checked.
        var added = File.ReadAllText(path)[before..];
        Assert.Contains("RuleTests", added);
        Assert.Contains("boom", added);
    }
}
