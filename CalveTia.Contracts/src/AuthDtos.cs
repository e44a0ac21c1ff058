using System;
using System.ComponentModel.DataAnnotations;

namespace CalveTia.Contracts;

/// <summary>
/// StringLength passes null, so TwoFactorCode may be omitted; a supplied code is capped at 10
/// characters.
/// </summary>
public sealed record LoginRequest(
    [Required][StringLength(64)] string Username,
    [Required][StringLength(256)] string Password,
    [StringLength(10)] string TwoFactorCode = null);

public sealed record LoginResponse(
    string AccessToken,
    DateTime ExpiresAtUtc);

/// <summary>
/// Unlike LoginRequest, a new password must be at least 8 characters.
/// </summary>
public sealed record ChangePasswordRequest(
    [Required][StringLength(256)] string CurrentPassword,
    [Required][StringLength(256, MinimumLength = 8)] string NewPassword);

public sealed record RegisterAccountRequest(
    [Required][StringLength(64, MinimumLength = 3)] string Username,
    [Required][EmailAddress][StringLength(256)] string Email,
    [Required][StringLength(256, MinimumLength = 8)] string Password);
