/*
 * Holds the device identity, access-password and login state that the UI binds to, and raises
 * PropertyChanged by property name whenever one of them changes. RunAsync is the startup path. It
 * registers the machine with the server when no stored identity was loaded, makes sure an access
 * password exists, then builds the control channel and awaits it, mapping the channel's online
 * events onto Status. Login, service install and password removal call the API first and change
 * local stores only after the call succeeds, or roll back on failure. The access token from login
 * is held only in memory and gates the license and device-list calls.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using CalveTia.App.Agent;
using CalveTia.App.Config;
using CalveTia.App.Net;
using CalveTia.Contracts;
using CalveTia.App.Identity;
using Strings = CalveTia.App.Resources.Strings;

namespace CalveTia.App.UI;

/// <summary>
/// Shared app state + orchestrates initial registration and the control channel lifecycle.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class AppState : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Identity is loaded from this store once, in the constructor, and saved back after
    /// registration, linking and unlinking.
    /// </summary>
    private readonly IdentityStore _identityStore = new();
    /// <summary>
    /// The same instance is handed to the control channel client, so rotations done there show up
    /// through CurrentAccessPassword.
    /// </summary>
    private readonly AccessPasswordStore _accessPasswords = new();
    private readonly ApiClient _api;
    private ControlChannelClient? _control;
    /// <summary>
    /// Set only by a successful LoginAsync and cleared by LogoutAsync; it is never persisted, so
    /// after a restart RefreshLicenseStatusAsync returns early and ListDevicesAsync fails until the
    /// user logs in again.
    /// </summary>
    private string? _accessToken;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<string>? LogMessage;
    public event Action? SessionStarted;

    public AppSettings Settings { get; }
    public DeviceIdentity? Identity { get; private set; }

    private ConnectionStatus _status;
    public ConnectionStatus Status
    {
        get => _status;
        // Raises a change on every assignment, even when the value is unchanged.
        private set { _status = value; Raise(); }
    }

    public string? DeviceCode => Identity?.DeviceCode;
    public bool IsLinked => Identity?.IsLinked ?? false;
    public string? OwnerUsername => Identity?.OwnerUsername;

    public bool HasAccessPassword => _accessPasswords.IsConfigured;
    public bool HasFixedAccessPassword => _accessPasswords.HasFixed;
    /// <summary>
    /// Queried anew on every read, so callers must raise IsServiceInstalled themselves after
    /// installing.
    /// </summary>
    public bool IsServiceInstalled => CalveTia.App.Startup.ServiceInstaller.IsInstalled();
    public string? CurrentAccessPassword => _accessPasswords.TryGetCurrentRotatingPlainText();

    public string? LicenseStatusText { get; private set; }
    public bool LicenseExpired { get; private set; }

    public AppState(AppSettings settings)
    {
        Settings = settings;
        _api = new ApiClient(settings);
        Identity = _identityStore.Load();
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // With no stored identity, registration loops until the server accepts it or the token is
        // cancelled.
        if (Identity is null)
            await RegisterWithRetryAsync(ct);
        // A retry loop ended by cancellation leaves no identity to go on with.
        ct.ThrowIfCancellationRequested();

        Raise(nameof(DeviceCode));
        Raise(nameof(IsLinked));
        Raise(nameof(OwnerUsername));

        if (!_accessPasswords.IsConfigured)
            await EnsureAccessPasswordAsync(ct);

        // Identity is non-null here: it was either loaded or set by registration, because the
        // cancellation check above throws in the only other case.
        _control = new ControlChannelClient(Settings, Identity!, _accessPasswords, msg => LogMessage?.Invoke(msg));
        // Handlers are attached before RunForeverAsync starts, so no online change or rotation is
        // missed; Status is Connecting until the first OnlineChanged.
        _control.OnlineChanged += online => Status = online ? ConnectionStatus.Connected : ConnectionStatus.Offline;
        _control.AccessPasswordRotated += _ => Raise(nameof(CurrentAccessPassword));
        _control.SessionStarted += () => SessionStarted?.Invoke();
        Status = ConnectionStatus.Connecting;

        // RunAsync does not complete while the channel loop is running.
        await _control.RunForeverAsync(ct);
    }

    private async Task EnsureAccessPasswordAsync(CancellationToken ct)
    {
        // The rotating password is generated locally first; a server rejection is only logged and
        // network errors or timeouts are swallowed, so the password stays configured locally even
        // if the server was never told.
        _accessPasswords.RegenerateRotating();
        try
        {
            var result = await _api.SetAccessPasswordEnabledAsync(Identity!, true, ct);
            if (!result.Success)
                LogMessage?.Invoke(string.Format(Strings.AppState_AccessPasswordNotifyFailed, result.ErrorMessage));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
        Raise(nameof(HasAccessPassword));
        Raise(nameof(CurrentAccessPassword));
    }

    public async Task RegenerateAccessPasswordAsync(CancellationToken ct)
    {
        // The server is notified only when no password existed before; otherwise the change is a
        // local rotation.
        bool wasDisabled = !_accessPasswords.IsConfigured;
        _accessPasswords.RegenerateRotating();
        Raise(nameof(CurrentAccessPassword));
        if (wasDisabled && Identity != null)
        {
            var result = await _api.SetAccessPasswordEnabledAsync(Identity, true, ct);
            // If enabling fails, the new rotating password stays local and HasAccessPassword is
            // not raised.
            if (result.Success)
                Raise(nameof(HasAccessPassword));
        }
    }

    private async Task RegisterWithRetryAsync(CancellationToken ct)
    {
        // Backoff starts at 3 s and grows by 1.6 per failure up to 60 s: 3, 4.8, 7.68, 12.3, 19.7,
        // 31.5, 50.3, then 60 each time; the log shows these rounded, such as 3, 5, 8, 12.
        var delay = TimeSpan.FromSeconds(3);
        while (!ct.IsCancellationRequested)
        {
            var r = await _api.RegisterAsync(Environment.MachineName, null, ct);
            if (r.Success)
            {
                Identity = new DeviceIdentity { DeviceCode = r.Value!.DeviceCode, DeviceSecret = r.Value.DeviceSecret };
                _identityStore.Save(Identity);
                LogMessage?.Invoke(string.Format(Strings.AppState_DeviceRegistered, Identity.DeviceCode));
                return;
            }

            LogMessage?.Invoke(string.Format(Strings.AppState_RegisterFailed, r.ErrorCode, r.ErrorMessage, delay.TotalSeconds.ToString("0")));
            // A cancelled wait ends the loop without throwing; RunAsync's cancellation check then
            // throws.
            try { await Task.Delay(delay, ct); } catch (OperationCanceledException) { break; }
            delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 1.6, 60));
        }
    }

    /// <summary>
    /// On failure returns a machine-readable error code and a human-readable message; on success
    /// both are null.
    /// </summary>
    public async Task<(bool Success, string? Error, string? Human)> LoginAsync(string username, string password, string? twoFactorCode, CancellationToken ct)
    {
        if (Identity is null)
            return (false, "device_not_ready", Strings.AppState_DeviceNotReady);

        // Credentials are checked by login, then the device is linked with the same credentials;
        // the token is kept only if both steps succeed.
        var login = await _api.LoginAsync(username, password, twoFactorCode, ct);
        if (!login.Success)
            return (false, login.ErrorCode, login.ErrorMessage);

        var hardware = HardwareFingerprint.Compute();
        var link = await _api.LinkAsync(Identity, username, password, hardware, twoFactorCode, ct);
        if (!link.Success)
            return (false, link.ErrorCode, link.ErrorMessage);

        _accessToken = login.Value!.AccessToken;
        Identity.OwnerUsername = link.Value!.Owner;
        _identityStore.Save(Identity);
        Raise(nameof(IsLinked));
        Raise(nameof(OwnerUsername));
        // License state is fetched right after linking, using the token just stored.
        await RefreshLicenseStatusAsync(ct);
        return (true, null, null);
    }

    public async Task RefreshLicenseStatusAsync(CancellationToken ct)
    {
        if (_accessToken is null)
            return;

        try
        {
            var me = await _api.GetAccountMeAsync(_accessToken, ct);
            // A failed call leaves the previous license text and flag unchanged.
            if (!me.Success)
                return;

            LicenseStatusText = me.Value!.License.DisplayText;
            LicenseExpired = !me.Value.License.CanConnect;
            Raise(nameof(LicenseStatusText));
            Raise(nameof(LicenseExpired));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    public async Task LogoutAsync(CancellationToken ct)
    {
        if (Identity is null) return;
        // Network failures and timeouts during unlink are ignored and the unlink result is not
        // checked; local linking state is cleared either way.
        try { await _api.UnlinkAsync(Identity, ct); } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { /* offline unlink */ }
        _accessToken = null;
        Identity.OwnerUsername = null;
        _identityStore.Save(Identity);
        LicenseStatusText = null;
        LicenseExpired = false;
        Raise(nameof(IsLinked));
        Raise(nameof(OwnerUsername));
        Raise(nameof(LicenseStatusText));
        Raise(nameof(LicenseExpired));
    }

    /// <summary>
    /// Without a login token this fails locally with "not_logged_in" and makes no network call.
    /// </summary>
    public Task<ApiResult<IReadOnlyList<DeviceInfo>>> ListDevicesAsync(CancellationToken ct)
        => _accessToken is null
            ? Task.FromResult(ApiResult<IReadOnlyList<DeviceInfo>>.Fail("not_logged_in", Strings.AppState_NotLoggedIn))
            : _api.ListDevicesAsync(_accessToken, ct);

    public async Task<(bool Success, string Message)> InstallAsServiceAsync(string fixedPassword, CancellationToken ct)
    {
        if (Identity is null)
            return (false, Strings.AppState_DeviceNotReady);

        // Servis arkaplanda çalışacak — kalıcı parola olmadan kurulum anlamsız.
        _accessPasswords.SetFixed(fixedPassword);

        // The fixed password was set before this call; any exception or server rejection clears it
        // again, so a failed enable leaves no fixed password behind.
        ApiResult<DeviceSelfInfo> enableResult;
        try { enableResult = await _api.SetAccessPasswordEnabledAsync(Identity, true, ct); }
        catch { _accessPasswords.ClearFixed(); throw; }
        if (!enableResult.Success)
        {
            _accessPasswords.ClearFixed();
            return (false, string.Format(Strings.AppState_ServiceNotifyFailed, enableResult.ErrorMessage));
        }

        // The service is installed only after the server has enabled the password; the fixed
        // password stays set even if installation fails.
        var (installed, detail) = CalveTia.App.Startup.ServiceInstaller.InstallAndStart(Environment.ProcessPath
            ?? System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName!);

        // Raised whatever the install outcome, since the fixed password and service state may both
        // have changed.
        Raise(nameof(HasAccessPassword));
        Raise(nameof(HasFixedAccessPassword));
        Raise(nameof(IsServiceInstalled));

        if (!installed)
            return (false, string.Format(Strings.AppState_ServiceInstallFailed, detail));
        LogMessage?.Invoke(Strings.AppState_ServiceInstalledLog);
        return (true, Strings.AppState_ServiceInstalledMessage);
    }

    public async Task<(bool Success, string? Message)> RemoveAccessPasswordAsync(CancellationToken ct)
    {
        if (Identity is null)
            return (false, Strings.AppState_DeviceNotReadyShort);

        // The server is told to disable first; local passwords are cleared only after it succeeds.
        var result = await _api.SetAccessPasswordEnabledAsync(Identity, false, ct);
        if (!result.Success)
            return (false, result.ErrorMessage);

        _accessPasswords.ClearAll();
        Raise(nameof(HasAccessPassword));
        Raise(nameof(HasFixedAccessPassword));
        Raise(nameof(CurrentAccessPassword));
        return (true, null);
    }

    /// <summary>
    /// The challenge's verification id is what SubmitDevicePasswordAsync later sends back with the
    /// typed password.
    /// </summary>
    public Task<ApiResult<DevicePasswordChallenge>> ConnectWithDevicePasswordAsync(string deviceCode, CancellationToken ct)
        => Identity is null
            ? Task.FromResult(ApiResult<DevicePasswordChallenge>.Fail("not_ready", Strings.AppState_DeviceNotReadyShort))
            : _api.ConnectWithDevicePasswordAsync(deviceCode, Identity, ct);

    /// <summary>
    /// Unlike the other device calls, this does not require Identity.
    /// </summary>
    public Task<ApiResult<ConnectResponse>> SubmitDevicePasswordAsync(Guid verificationId, string password, CancellationToken ct)
        => _api.VerifyDevicePasswordAsync(verificationId, password, ct);

    public Task<ApiResult<ActivateLicenseResult>> ActivateIdleLicenseAsync(CancellationToken ct)
        => Identity is null
            ? Task.FromResult(ApiResult<ActivateLicenseResult>.Fail("not_ready", Strings.AppState_DeviceNotReadyShort))
            : _api.ActivateLicenseAsync(Identity, ct);

    /// <summary>
    /// CallerMemberName fills in the calling member's name, so the Status setter raises "Status".
    /// </summary>
    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Only the API client is disposed here; the control channel client is not.
    /// </summary>
    public void Dispose() => _api.Dispose();
}
