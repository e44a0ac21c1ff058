/*
 * Immutable records carry device details and the request and response payloads for linking,
 * renaming, access passwords, license activation and connecting; the validation attributes apply
 * only when something validates them.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace CalveTia.Contracts;

public sealed record DeviceInfo(
    string DeviceCode,
    string Name,
    string MachineName,
    string OsVersion,
    string AgentVersion,
    string Owner,
    bool Online,
    bool InSession,
    bool AccessPasswordEnabled,
    DateTime EnrolledAtUtc,
    DateTime? LastSeenAtUtc);

public sealed record DeviceSelfInfo(string DeviceCode, string Name, string Owner, bool AccessPasswordEnabled);
public sealed record DeviceAccessPasswordRequest(bool Enabled);

public sealed record ActivateLicenseResult(bool Activated);

/// <summary>
/// The optional fields default to null; StringLength accepts null, so only supplied values are
/// length-checked.
/// </summary>
public sealed record DeviceLinkRequest(
    [Required, StringLength(64)] string Username,
    [Required, StringLength(256)] string Password,
    [StringLength(128)] string? HardwareFingerprint = null,
    [StringLength(10)] string? TwoFactorCode = null);

/// <summary>
/// Required rejects null, empty or whitespace-only names by default, and MinimumLength = 1 also
/// rejects empty ones.
/// </summary>
public sealed record RenameDeviceRequest([Required, StringLength(100, MinimumLength = 1)] string Name);

public sealed record ConnectResponse(Guid SessionId, string ViewerWebSocketPath, int ExpiresInSeconds, string DeviceName);
