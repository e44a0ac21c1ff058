// Stand-in for the vendor's server: the REST calls, control channel and relay that the app uses.
using CalveTia.Contracts;

namespace CalveTia.ServerStub;

public static class ServerStub
{
    private static readonly TimeSpan VerifyTimeout = TimeSpan.FromSeconds(15);

    public static WebApplication Build(string[] args, StubStore store)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = Protocol.KeepAliveInterval });

        IResult WithDevice(HttpRequest request, Func<Device, IResult> handle)
            => store.DeviceOf(request) is { } device ? handle(device) : Unauthorized();

        app.MapPost("api/auth/register", (RegisterAccountRequest body) =>
        {
            if (Invalid(body) is { } invalid) return invalid;
            var account = new Account(body.Username, body.Email, body.Password);
            return store.Accounts.TryAdd(account.Username, account)
                ? Results.Ok(account.Me())
                : Fail(409, "username_taken", "That username is already taken.");
        });

        app.MapPost("api/auth/login", (LoginRequest body) =>
        {
            if (Invalid(body) is { } invalid) return invalid;
            if (store.CheckCredentials(body.Username, body.Password) is not { } account) return InvalidCredentials();
            var token = StubStore.NewSecret();
            var expiresAtUtc = DateTime.UtcNow + StubStore.TokenLifetime;
            store.Tokens[token] = (account, expiresAtUtc);
            return Results.Ok(new LoginResponse(token, expiresAtUtc));
        });

        app.MapGet("api/auth/me", (HttpRequest request)
            => store.AccountOf(request) is { } account ? Results.Ok(account.Me()) : Unauthorized());

        app.MapPost("api/devices/register", (RegisterDeviceRequest body) =>
        {
            if (Invalid(body) is { } invalid) return invalid;
            var device = store.RegisterDevice(body);
            return Results.Ok(new RegisterDeviceResponse(device.Code, device.Secret));
        });

        app.MapGet("api/devices/me", (HttpRequest request) => WithDevice(request, device => Results.Ok(device.SelfInfo())));

        app.MapPost("api/devices/me/link", (HttpRequest request, DeviceLinkRequest body) => WithDevice(request, device =>
        {
            if (Invalid(body) is { } invalid) return invalid;
            if (store.CheckCredentials(body.Username, body.Password) is not { } account) return InvalidCredentials();
            device.Owner = account.Username;
            return Results.Ok(device.SelfInfo());
        }));

        app.MapPost("api/devices/me/unlink", (HttpRequest request) => WithDevice(request, device =>
        {
            device.Owner = null;
            return Results.Ok(device.SelfInfo());
        }));

        app.MapPut("api/devices/me/access-password", (HttpRequest request, DeviceAccessPasswordRequest body) => WithDevice(request, device =>
        {
            device.AccessPasswordEnabled = body.Enabled;
            return Results.Ok(device.SelfInfo());
        }));

        app.MapPost("api/devices/me/activate-license", (HttpRequest request) => WithDevice(request, _ =>
            Fail(402, "license_activation_refused", "The licence server refused the activation.")));

        app.MapGet("api/devices", (HttpRequest request) => store.AccountOf(request) is { } account
            ? Results.Ok(store.Devices.Values.Where(d => d.Owner == account.Username).Select(d => d.Info(store.InSession(d.Code))).ToList())
            : Unauthorized());

        app.MapPost("api/devices/{deviceCode}/exec", async (string deviceCode, HttpRequest request, ExecRequest body) =>
        {
            if (store.AccountOf(request) is not { } account) return Unauthorized();
            if (Invalid(body) is { } invalid) return invalid;
            if (!store.Devices.TryGetValue(deviceCode, out var device)) return DeviceNotFound();
            if (device.Owner != account.Username) return Fail(403, "not_owner", "That device belongs to another account.");
            if (device.Channel is not { } channel) return DeviceOffline();
            var answer = await channel.AskAsync(new ControlMessage { T = "exec", Id = Guid.NewGuid(), Exec = body },
                TimeSpan.FromSeconds(body.TimeoutSeconds) + VerifyTimeout);
            return answer?.Result is { } result ? Results.Ok(result) : AgentTimeout();
        });

        app.MapPost("api/sessions/connect-with-device-password", (HttpRequest request, ConnectWithDevicePasswordRequest body) => WithDevice(request, caller =>
        {
            if (Invalid(body) is { } invalid) return invalid;
            if (caller.Owner is null) return Fail(400, "no_account_linked", "Sign in on this device first.");
            if (!store.Accounts.TryGetValue(caller.Owner, out var owner) || !owner.Licensed)
                return Fail(402, "license_required", "This account has no licence to connect.");
            if (!store.Devices.TryGetValue(body.DeviceCode, out var target)) return DeviceNotFound();
            if (target.Channel is null) return DeviceOffline();
            if (!target.AccessPasswordEnabled) return Fail(409, "access_password_disabled", "That device accepts no device password.");
            var id = Guid.NewGuid();
            store.Verifications[id] = (target.Code, DateTime.UtcNow + StubStore.VerificationLifetime);
            return Results.Ok(new DevicePasswordChallenge(id, (int)StubStore.VerificationLifetime.TotalSeconds, target.Name));
        }));

        app.MapPost("api/sessions/verify-device-password", async (VerifyDevicePasswordRequest body) =>
        {
            if (Invalid(body) is { } invalid) return invalid;
            // Removed whatever the outcome, so each challenge allows one guess.
            if (!store.Verifications.TryRemove(body.VerificationId, out var pending) || pending.ExpiresAtUtc < DateTime.UtcNow)
                return Fail(404, "verification_not_found", "The verification is unknown or has expired.");
            if (!store.Devices.TryGetValue(pending.TargetCode, out var target) || target.Channel is not { } channel) return DeviceOffline();
            var answer = await channel.AskAsync(new ControlMessage { T = "verify", Id = Guid.NewGuid(), Password = body.Password }, VerifyTimeout);
            if (answer is null) return AgentTimeout();
            if (answer.Verified != true) return Fail(403, "wrong_password", "The device password is wrong.");
            var (sessionId, viewerPath, agentPath) = store.OpenSession(target.Code);
            if (!await channel.SendAsync(new ControlMessage { T = "session", AgentPath = agentPath, Rotating = answer.Rotating == true }))
                return DeviceOffline();
            return Results.Ok(new ConnectResponse(sessionId, viewerPath, (int)StubStore.SessionLifetime.TotalSeconds, target.Name));
        });

        app.Map("ws/agent", async (HttpContext context) =>
        {
            if (store.DeviceOf(context.Request) is not { } device)
            {
                await Unauthorized().ExecuteAsync(context);
                return;
            }
            if (!context.WebSockets.IsWebSocketRequest)
            {
                await NotWebSocket().ExecuteAsync(context);
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            using var ended = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
            var channel = new ControlChannel(socket);
            Interlocked.Exchange(ref device.Channel, channel)?.Abort();
            try { await channel.RunAsync(ended.Token); }
            finally
            {
                Interlocked.CompareExchange(ref device.Channel, null, channel);
                device.LastSeenAtUtc = DateTime.UtcNow;
            }
        });

        app.Map("ws/sessions/{id:guid}/{side}", async (HttpContext context, Guid id, string side) =>
        {
            if (side is not ("viewer" or "agent") || !store.Sessions.TryGetValue(id, out var session) || session.ExpiresAtUtc < DateTime.UtcNow)
            {
                await Fail(404, "session_not_found", "The session is unknown or has expired.").ExecuteAsync(context);
                return;
            }
            if (!context.WebSockets.IsWebSocketRequest)
            {
                await NotWebSocket().ExecuteAsync(context);
                return;
            }
            if (!session.TryClaim(side == "viewer"))
            {
                await Fail(409, "session_in_use", "This side of the session is already connected.").ExecuteAsync(context);
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            using var ended = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
            await session.RunAsync(side == "viewer", socket, ended.Token);
            if (session.Done) store.Sessions.TryRemove(id, out _);
        });

        return app;
    }

    private static IResult? Invalid(object body)
        => RequestValidator.Validate(body) is { Count: > 0 } errors ? Fail(400, "validation_failed", string.Join(" ", errors)) : null;

    private static IResult Fail(int status, string code, string message) => Results.Json(new ApiError(code, message), statusCode: status);
    private static IResult Unauthorized() => Fail(401, "unauthorized", "Missing or wrong credentials.");
    private static IResult InvalidCredentials() => Fail(401, "invalid_credentials", "Wrong username or password.");
    private static IResult DeviceNotFound() => Fail(404, "device_not_found", "No device has that code.");
    private static IResult DeviceOffline() => Fail(409, "device_offline", "That device is offline.");
    private static IResult AgentTimeout() => Fail(504, "agent_timeout", "The device did not answer in time.");
    private static IResult NotWebSocket() => Fail(400, "websocket_required", "This path takes WebSocket requests only.");
}
