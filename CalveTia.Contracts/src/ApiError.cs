namespace CalveTia.Contracts;

/// <summary>Body of every non-2xx server answer: a machine code and a message to show.</summary>
public sealed record ApiError(string Code, string Message);
