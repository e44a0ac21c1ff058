/*
 * Wraps one HttpClient that calls the server's device, auth, session and license endpoints, and
 * turns HTTP, network, JSON and timeout failures into an ApiResult instead of an exception. Each
 * public method builds a request and authenticates it in one of three ways: device code and secret
 * headers, a bearer access token, or nothing. PostAsync adds a JSON body and optional device
 * headers, and every call ends in SendAsync. SendAsync returns Ok with the deserialized body, or
 * Fail with the server's error code and message when it can read them, or a fallback otherwise.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CalveTia.Contracts;
using Strings = CalveTia.App.Resources.Strings;

namespace CalveTia.App.Net;

public sealed class ApiClient : IDisposable
{
    private readonly HttpClient _http;

    public ApiClient(Config.AppSettings settings)
    {
        // The 20-second limit applies to each request; when it is exceeded, HttpClient throws
        // TaskCanceledException, which SendAsync reports as a timeout.
        _http = new HttpClient { BaseAddress = settings.ServerHttpBase, Timeout = TimeSpan.FromSeconds(20) };

        if (!string.IsNullOrWhiteSpace(settings.PreferredLanguage))
        {
            // TryParseAdd ignores a value it cannot parse, so a malformed language setting just
            // leaves the header off.
            _http.DefaultRequestHeaders.AcceptLanguage.TryParseAdd(settings.PreferredLanguage);
        }
    }

    /// <summary>
    /// HttpClient throws InvalidOperationException if BaseAddress is changed after it has started
    /// sending its first request.
    /// </summary>
    public void UpdateBaseAddress(Uri baseAddress)
    {
        _http.BaseAddress = baseAddress;
    }

    public async Task<ApiResult<RegisterDeviceResponse>> RegisterAsync(
        string machineName,
        string? enrollmentKey,
        CancellationToken ct)
    {
        var request = new RegisterDeviceRequest(
            EnrollmentKey: enrollmentKey,
            MachineName: machineName,
            OsVersion: Environment.OSVersion.VersionString,
            AgentVersion: AppVersion.Current);

        // Registration carries no identity, so no device headers are added; the enrollment key may
        // be null and is passed through as is.
        return await PostAsync<RegisterDeviceResponse>("api/devices/register", request, null, ct);
    }

    public async Task<ApiResult<DeviceSelfInfo>> GetMeAsync(Identity.DeviceIdentity identity, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/devices/me");
        AddDeviceHeaders(req, identity);
        return await SendAsync<DeviceSelfInfo>(req, ct);
    }

    public async Task<ApiResult<DeviceSelfInfo>> LinkAsync(
        Identity.DeviceIdentity identity,
        string username,
        string password,
        string? hardwareFingerprint,
        string? twoFactorCode,
        CancellationToken ct)
    {
        // The account credentials, the optional fingerprint and the optional two-factor code
        // travel in the body, while the device headers name the device being linked.
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/devices/me/link")
        {
            Content = JsonContent.Create(new DeviceLinkRequest(username, password, hardwareFingerprint, twoFactorCode))
        };
        AddDeviceHeaders(req, identity);
        return await SendAsync<DeviceSelfInfo>(req, ct);
    }

    public async Task<ApiResult<DeviceSelfInfo>> UnlinkAsync(Identity.DeviceIdentity identity, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/devices/me/unlink");
        AddDeviceHeaders(req, identity);
        return await SendAsync<DeviceSelfInfo>(req, ct);
    }

    public async Task<ApiResult<LoginResponse>> LoginAsync(
        string username,
        string password,
        string? twoFactorCode,
        CancellationToken ct)
    {
        var request = new LoginRequest(username, password, twoFactorCode);
        return await PostAsync<LoginResponse>("api/auth/login", request, null, ct);
    }

    public async Task<ApiResult<MeResponse>> GetAccountMeAsync(string accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/auth/me");
        // Account endpoints use the access token from login instead of device headers.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await SendAsync<MeResponse>(req, ct);
    }

    public async Task<ApiResult<IReadOnlyList<DeviceInfo>>> ListDevicesAsync(string accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/devices");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return await SendAsync<IReadOnlyList<DeviceInfo>>(req, ct);
    }

    // Cihazın kendi kimliğiyle erişim parolasını açıp kapamasını sağlayan PUT.
    public async Task<ApiResult<DeviceSelfInfo>> SetAccessPasswordEnabledAsync(
        Identity.DeviceIdentity identity,
        bool enabled,
        CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Put, "api/devices/me/access-password")
        {
            Content = JsonContent.Create(new DeviceAccessPasswordRequest(enabled))
        };
        AddDeviceHeaders(req, identity);
        return await SendAsync<DeviceSelfInfo>(req, ct);
    }

    // ----- Destek oturumu -----

    public async Task<ApiResult<DevicePasswordChallenge>> ConnectWithDevicePasswordAsync(
        string deviceCode,
        Identity.DeviceIdentity? identity,
        CancellationToken ct)
    {
        var request = new ConnectWithDevicePasswordRequest(deviceCode);
        // The identity is optional; when it is null, the request goes out with no device headers.
        return await PostAsync<DevicePasswordChallenge>(
            "api/sessions/connect-with-device-password", request, identity, ct);
    }

    public async Task<ApiResult<ConnectResponse>> VerifyDevicePasswordAsync(
        Guid verificationId,
        string password,
        CancellationToken ct)
    {
        var request = new VerifyDevicePasswordRequest(verificationId, password);
        // The second step sends only the verification id and the password, with no device headers
        // or token.
        return await PostAsync<ConnectResponse>(
            "api/sessions/verify-device-password", request, null, ct);
    }

    public async Task<ApiResult<ActivateLicenseResult>> ActivateLicenseAsync(
        Identity.DeviceIdentity identity,
        CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "api/devices/me/activate-license");
        AddDeviceHeaders(req, identity);
        return await SendAsync<ActivateLicenseResult>(req, ct);
    }

    private async Task<ApiResult<T>> PostAsync<T>(
        string path,
        object body,
        Identity.DeviceIdentity? identity,
        CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = JsonContent.Create(body)
        };

        // Only PostAsync callers that pass an identity get device authentication; register, login
        // and verify pass null.
        if (identity is not null)
        {
            AddDeviceHeaders(req, identity);
        }

        return await SendAsync<T>(req, ct);
    }

    private static void AddDeviceHeaders(HttpRequestMessage req, Identity.DeviceIdentity identity)
    {
        // Sends the secret in plain form on every device-authenticated call; the DPAPI protection
        // exists only in the stored file.
        req.Headers.Add("X-Device-Code", identity.DeviceCode);
        req.Headers.Add("X-Device-Secret", identity.DeviceSecret);
    }

    private async Task<ApiResult<T>> SendAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            using var response = await _http.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
            {
                var value = await response.Content.ReadFromJsonAsync<T>(ct);
                // A 2xx response whose body is JSON null becomes an empty_response failure rather
                // than Ok with a null value.
                return value is null
                    ? ApiResult<T>.Fail("empty_response", Strings.ApiClient_EmptyResponse)
                    : ApiResult<T>.Ok(value);
            }

            // Falls back per field. A 404 with a body that cannot be read gives the code
            // "NotFound" and ServerError formatted with 404.
            var error = await TryReadErrorAsync(response, ct);
            return ApiResult<T>.Fail(
                error?.Code ?? response.StatusCode.ToString(),
                error?.Message ?? string.Format(Strings.ApiClient_ServerError, (int)response.StatusCode));
        }
        // A cancelled ct propagates; a TaskCanceledException without it is HttpClient's timeout.
        catch (Exception ex) when (ex is HttpRequestException or JsonException || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // A timeout gets its own message; HTTP and JSON failures include the exception text.
            // Both use the code network_error.
            return ApiResult<T>.Fail("network_error", ex is TaskCanceledException
                ? Strings.ApiClient_Timeout
                : string.Format(Strings.ApiClient_NetworkError, ex.Message));
        }
    }

    private static async Task<ApiError?> TryReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // A body that is not valid JSON raises JsonException, which becomes null here, so
        // SendAsync uses its status-code fallbacks.
        try { return await response.Content.ReadFromJsonAsync<ApiError>(ct); }
        catch (JsonException) { return null; }
    }

    public void Dispose() => _http.Dispose();
}

public static class AppVersion
{
    public static string Current { get; } = typeof(AppVersion).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";
}
