namespace CalveTia.Contracts;

/// <summary>Returned when an admin requests a session — tells them which device they asked for and a short-lived verification token.</summary>
public sealed record DevicePasswordChallenge(
    Guid VerificationId,
    int ExpiresInSeconds,
    string DeviceName);
