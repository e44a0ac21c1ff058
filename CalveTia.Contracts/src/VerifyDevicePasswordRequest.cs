using System.ComponentModel.DataAnnotations;

namespace CalveTia.Contracts;

/// <summary>Carries the password to verify for a pending verification.</summary>
public sealed record VerifyDevicePasswordRequest(
    Guid VerificationId,
    [Required, StringLength(256)] string Password);
