namespace CalveTia.Contracts;

/// <summary>Row in the activity-log session list.</summary>
public sealed record SessionInfo(
    Guid SessionId,
    string DeviceCode,
    string DeviceName,
    string Admin,
    string ViewerIp,
    string Status,
    DateTime CreatedAtUtc,
    DateTime? StartedAtUtc,
    DateTime? EndedAtUtc,
    string? EndReason,
    long BytesFromAgent,
    long BytesToAgent);
