using System.Diagnostics;
using System.Runtime.Versioning;

namespace CalveTia.App.Startup;

/// <summary>
/// Starts the agent at logon through a scheduled task with the highest run level, since the app needs the
/// administrators' data folder and a Run-key entry cannot start an elevated program.
/// </summary>
[SupportedOSPlatform("windows")]
public static class AutoStartManager
{
    private const string TaskName = "CalveTia";

    /// <summary>Throws Win32Exception when schtasks.exe cannot start and InvalidOperationException when it refuses.</summary>
    public static void EnsureRegistered(string exePath)
    {
        // An existing task for the same exe is left alone, so a second call changes nothing.
        var (queryCode, definition) = Run("/Query", "/TN", TaskName, "/XML");
        if (queryCode == 0 && definition.Contains(exePath, StringComparison.OrdinalIgnoreCase)) return;

        var (code, output) = Run("/Create", "/F", "/TN", TaskName, "/SC", "ONLOGON", "/RL", "HIGHEST", "/TR", $"\"{exePath}\"");
        if (code != 0) throw new InvalidOperationException(output);
    }

    private static (int ExitCode, string Output) Run(params string[] args)
    {
        var psi = new ProcessStartInfo("schtasks.exe")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi) ?? throw new InvalidOperationException("schtasks.exe");
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Trim());
    }
}
