using System.ComponentModel.DataAnnotations;

namespace CalveTia.Contracts;

/// <summary>Command sent to an agent.</summary>
public sealed record ExecRequest(
    [Required, StringLength(8000, MinimumLength = 1)] string Command,
    [RegularExpression("^(powershell|cmd)$")] string Shell = "powershell",
    [Range(1, 600)] int TimeoutSeconds = 30);
