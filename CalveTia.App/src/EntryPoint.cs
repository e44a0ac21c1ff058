using System.Runtime.Versioning;
using CalveTia.App.Diagnostics;

namespace CalveTia.App;

/// <summary>
/// Dual-mode entry point: the same binary runs as an interactive WPF app or as
/// a self-hosted Windows Service (`--service`).
/// </summary>
[SupportedOSPlatform("windows")]
public static class EntryPoint
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Installed before the mode branch so both service and interactive runs are covered.
        CrashLog.InstallGlobal();

        if (args.Contains("--service"))
        {
            return Startup.ServiceHost.RunAsync(args).GetAwaiter().GetResult();
        }

        var app = new App();
        app.InitializeComponent();
        // Hooked before Run, so exceptions from OnStartup reach it.
        CrashLog.InstallDispatcher(app);
        return app.Run();
    }
}
