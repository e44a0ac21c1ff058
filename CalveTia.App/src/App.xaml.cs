using System.Threading;
using System.Windows;
using CalveTia.App.Config;
using CalveTia.App.Diagnostics;
using CalveTia.App.Resources;
using CalveTia.App.Startup;
using CalveTia.App.UI;
using System.Globalization;

namespace CalveTia.App;

public partial class App : Application
{
    private Mutex? _singleInstanceMutex;
    private AppState? _state;
    private MainWindow? _mainWindow;
    private TrayIconHost? _tray;
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Before the mutex / any UI: the first dialog already comes out in the
        // OS language, or in English.
        ApplyCulture(AppSettings.MatchOsCultureOrEnglish(CultureInfo.InstalledUICulture));

        // The Global\ prefix puts the mutex in the machine-wide namespace, so an instance in
        // another logon session is refused too. initiallyOwned gives this UI thread ownership only
        // when createdNew is true.
        _singleInstanceMutex = new Mutex(initiallyOwned: true,
            name: "Global\\SolviRen.CalveTia.SingleInstance", out var createdNew);
        if (!createdNew)
        {
            // An existing mutex is not owned by this thread, so it is disposed without
            // ReleaseMutex.
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;
            MessageBox.Show(Strings.App_AlreadyRunning_Message, Strings.App_AlreadyRunning_Title,
                MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // The agent must come back after a reboot without the user having to
        // do anything.
        try
        {
            // ProcessPath can be null; the main module's file name is the fallback.
            AutoStartManager.EnsureRegistered(Environment.ProcessPath
                ?? System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Registration may be refused by policy; the next launch retries.
        }

        var settings = AppSettings.Load();
        // Second pass: the saved preference replaces the OS-based culture applied before the
        // mutex.
        ApplyCulture(settings.PreferredLanguage);
        _state = new AppState(settings);

        _mainWindow = new MainWindow(_state);
        _mainWindow.Show();
        _tray = new TrayIconHost(_mainWindow, "Assets/calvetia.ico", () => ExitApplication());

        // Not awaited, so OnStartup returns and the dispatcher starts; the loop ends when _cts is
        // cancelled on exit.
        _ = RunAgentLoopAsync();
    }

    /// <summary>
    /// Applies the language choice process-wide — <see cref="CultureInfo.CurrentCulture"/>
    /// and the UI culture, the culture newly spawned threads inherit, and the
    /// compiled resource fallback. Unsupported or empty codes fall back to
    /// Turkish so the designed default can't be undone by a stray setting.
    /// </summary>
    public static void ApplyCulture(string? languageCode)
    {
        var culture = new CultureInfo(
            languageCode is not null && AppSettings.SupportedLanguages.Contains(languageCode, StringComparer.OrdinalIgnoreCase)
                ? languageCode : "tr");
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Strings.Culture = culture;
    }

    /// <summary>
    /// Relaunch to apply a language change: picking another language takes
    /// effect on the next launch.
    /// </summary>
    public static void RestartProcess()
    {
        // The new instance only starts if the named mutex no longer exists, so this instance
        // releases and closes it first.
        if (Current is App { _singleInstanceMutex: { } mutex } app)
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
            app._singleInstanceMutex = null;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true
            });
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // No relaunch — the change takes effect on the next manual start.
        }

        Current.Shutdown();
    }

    private async Task RunAgentLoopAsync()
    {
        try
        {
            await _state!.RunAsync(_cts.Token);
        }
        catch (OperationCanceledException)
        {
            // app is exiting
        }
    }

    private void ExitApplication()
    {
        // WPF would not let the window run Close() and turn that into a hide.
        if (_mainWindow is not null) _mainWindow.AllowClose = true;
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Cancel before disposing _state so the agent loop stops while its state is still alive.
        _cts.Cancel();
        _tray?.Dispose();
        _state?.Dispose();
        // Null in a refused second instance and after RestartProcess. A mutex must be released by
        // the thread that owns it, here the UI thread that created it in OnStartup.
        _singleInstanceMutex?.ReleaseMutex();
        base.OnExit(e);
    }
}
