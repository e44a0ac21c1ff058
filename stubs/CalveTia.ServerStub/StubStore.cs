// Stand-in for the vendor server's database: accounts, tokens, devices, pending verifications and sessions, in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using CalveTia.Contracts;

namespace CalveTia.ServerStub;

public sealed class StubStore
{
    internal static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(12);
    internal static readonly TimeSpan VerificationLifetime = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(1);

    internal ConcurrentDictionary<string, Account> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal ConcurrentDictionary<string, (Account Account, DateTime ExpiresAtUtc)> Tokens { get; } = new();
    internal ConcurrentDictionary<string, Device> Devices { get; } = new();
    internal ConcurrentDictionary<Guid, (string TargetCode, DateTime ExpiresAtUtc)> Verifications { get; } = new();
    internal ConcurrentDictionary<Guid, RelaySession> Sessions { get; } = new();

    /// <summary>No HTTP call can reach this: tests grant a licence in-process, nothing else does.</summary>
    public void GrantLicense(string username)
    {
        if (!Accounts.TryGetValue(username, out var account))
            throw new ArgumentException($"No account named '{username}'.", nameof(username));
        account.Licensed = true;
    }

    public (Guid SessionId, string ViewerPath, string AgentPath) OpenSession(string deviceCode)
    {
        var session = new RelaySession(deviceCode, DateTime.UtcNow + SessionLifetime);
        Sessions[session.Id] = session;
        return (session.Id, $"ws/sessions/{session.Id}/viewer", $"ws/sessions/{session.Id}/agent");
    }

    internal Account? CheckCredentials(string username, string password)
        => Accounts.TryGetValue(username, out var account) && account.Password == password ? account : null;

    internal Account? AccountOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && Tokens.TryGetValue(header[7..].Trim(), out var token) && token.ExpiresAtUtc > DateTime.UtcNow
            ? token.Account : null;
    }

    internal Device? DeviceOf(HttpRequest request)
    {
        if (!Devices.TryGetValue(request.Headers["X-Device-Code"].ToString(), out var device)
            || device.Secret != request.Headers["X-Device-Secret"].ToString())
            return null;
        device.LastSeenAtUtc = DateTime.UtcNow;
        return device;
    }

    internal Device RegisterDevice(RegisterDeviceRequest request)
    {
        while (true)
        {
            var device = new Device(RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(), NewSecret(), request);
            if (Devices.TryAdd(device.Code, device)) return device;
        }
    }

    internal bool InSession(string deviceCode) => Sessions.Values.Any(s => s.DeviceCode == deviceCode && s.BothConnected);

    internal static string NewSecret() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
}

internal sealed class Account(string username, string email, string password)
{
    public string Username { get; } = username;
    public string Password { get; } = password;
    public bool Licensed { get; set; }

    public MeResponse Me() => new(Username, email, Licensed
        ? new LicenseStatusView(LicenseKindDto.Paid, null, null, "Licensed", true)
        : new LicenseStatusView(LicenseKindDto.None, null, null, "No licence", false));
}

internal sealed class Device(string code, string secret, RegisterDeviceRequest request)
{
    /// <summary>A field so a new channel can replace the old one, and a closing one clear only itself, atomically.</summary>
    public ControlChannel? Channel;

    public string Code { get; } = code;
    public string Secret { get; } = secret;
    public string Name { get; } = request.MachineName;
    public string? Owner { get; set; }
    public bool AccessPasswordEnabled { get; set; }
    public DateTime EnrolledAtUtc { get; } = DateTime.UtcNow;
    public DateTime? LastSeenAtUtc { get; set; }

    public DeviceSelfInfo SelfInfo() => new(Code, Name, Owner!, AccessPasswordEnabled);

    public DeviceInfo Info(bool inSession) => new(Code, Name, request.MachineName, request.OsVersion ?? "",
        request.AgentVersion ?? "", Owner!, Channel is not null, inSession, AccessPasswordEnabled, EnrolledAtUtc, LastSeenAtUtc);
}
