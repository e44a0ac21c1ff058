using System.Diagnostics;
using System.Runtime.Versioning;

namespace CalveTia.App.Config;

[SupportedOSPlatform("windows")]
public static class AppPaths
{
    public static string DataDirectory { get; }
    public static string IdentityFile => Path.Combine(DataDirectory, "identity.json");
    public static string SettingsFile => Path.Combine(DataDirectory, "settings.json");
    public static string LogDirectory { get; }

    static AppPaths()
    {
        // Veriler %ProgramData% altında tutulur; klasöre erişim SYSTEM ve
        // Administrators ile sınırlandırılır.
        DataDirectory = EnsureDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CalveTia"));

        // Hardening runs before "logs" is created, so the new folder picks up the inheritable
        // SYSTEM and Administrators entries.
        HardenAcl(DataDirectory);
        LogDirectory = EnsureDirectory(Path.Combine(DataDirectory, "logs"));
    }

    private static string EnsureDirectory(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Klasörün devralınan izinlerini kaldırıp yalnızca SYSTEM ve BUILTIN\Administrators'a
    /// tam erişim verir. İlk çalıştırmada alt öğelere de uygulanır ve bir işaret dosyası bırakılır.
    /// </summary>
    private static void HardenAcl(string path)
    {
        var markerPath = Path.Combine(path, ".acl-hardened");
        // The marker is written only after icacls has started, so a failed first run repeats the
        // recursive pass next time.
        bool firstRun = !File.Exists(markerPath);

        try
        {
            // `/T` (özyinelemeli) yalnızca ilk çalıştırmada eklenir.
            var args = new List<string> { path };
            if (firstRun) args.Add("/T");
            // /inheritance:r removes inherited entries and /grant:r replaces explicit grants; /C
            // continues past errors and /Q keeps output quiet.
            args.Add("/inheritance:r");
            args.Add("/C");
            args.Add("/Q");
            args.Add("/grant:r");
            // Well-known SIDs with '*' work regardless of the language of the account names.
            args.Add("*S-1-5-18:(OI)(CI)F");      // SYSTEM
            args.Add("*S-1-5-32-544:(OI)(CI)F");  // BUILTIN\Administrators
            var psi = new ProcessStartInfo("icacls.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            using var p = Process.Start(psi);
            // After 10 seconds startup continues even if icacls is still running; it is not
            // stopped.
            p?.WaitForExit(10_000); // en fazla 10 saniye beklenir

            if (firstRun)
            {
                try { File.WriteAllText(markerPath, ""); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // icacls çalıştırılamazsa sessizce devam edilir.
        }
    }
}
