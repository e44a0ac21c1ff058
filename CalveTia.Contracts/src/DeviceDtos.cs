using System.ComponentModel.DataAnnotations;

namespace CalveTia.Contracts;

/// <summary>
/// Only MachineName is required; EnrollmentKey, OsVersion and AgentVersion may be null.
/// </summary>
public sealed record RegisterDeviceRequest(
    [StringLength(256)] string? EnrollmentKey,
    [Required][StringLength(128)] string MachineName,
    [StringLength(256)] string? OsVersion,
    [StringLength(64)] string? AgentVersion);

public sealed record RegisterDeviceResponse(
    string DeviceCode,
    string DeviceSecret);
