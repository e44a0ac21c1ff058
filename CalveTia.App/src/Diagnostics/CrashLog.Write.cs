using CalveTia.App.Config;

namespace CalveTia.App.Diagnostics;

public static partial class CrashLog
{
    /// <summary>Appends a timestamped entry to the crash log; a failed write is dropped, never thrown.</summary>
    public static void Write(string source, Exception? ex, bool isTerminating)
    {
        try
        {
            var entry = $"{DateTime.UtcNow:O} {source}{(isTerminating ? " (terminating)" : "")}{Environment.NewLine}{ex}{Environment.NewLine}";
            lock (WriteLock)
            {
                File.AppendAllText(Path.Combine(AppPaths.LogDirectory, FileName), entry);
            }
        }
        catch (Exception)
        {
            // Logging runs inside crash handlers, so it must not raise a second exception.
        }
    }
}
