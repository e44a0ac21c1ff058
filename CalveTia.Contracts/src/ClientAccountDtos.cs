using System;

namespace CalveTia.Contracts;

/// <summary>
/// EndsAtUtc and DaysRemaining are nullable, so either may be absent.
/// </summary>
public sealed record LicenseStatusView(
    LicenseKindDto Kind,
    DateTime? EndsAtUtc,
    int? DaysRemaining,
    string DisplayText,
    bool CanConnect);

public sealed record MeResponse(
    string Username,
    string? Email,
    LicenseStatusView License);
