using System.ComponentModel.DataAnnotations;

namespace CalveTia.Contracts;

/// <summary>
/// Sent by an admin to start a remote session with a device using the device's password.
/// </summary>
public sealed record ConnectWithDevicePasswordRequest(
    [Required, StringLength(16, MinimumLength = 9)] string DeviceCode);
