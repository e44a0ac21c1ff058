namespace CalveTia.Contracts;

/// <summary>Result of an exec round-trip.</summary>
public sealed record ExecResult(
    int? ExitCode,
    string? StdOut,
    string? StdErr,
    bool TimedOut,
    bool Truncated);
