using System.Windows;

namespace CalveTia.App.Diagnostics;

/// <summary>Yakalanmamış istisnaların diske yazıldığı tek yer.</summary>
public static partial class CrashLog
{
    private const string FileName = "crash.log";
    private static readonly object WriteLock = new();

    /// <summary>Tüm iş parçacıklarındaki ve gözlenmemiş görevlerdeki istisnaları yakalar.</summary>
    public static void InstallGlobal()
    {
        // Ana (UI) iş parçacığı DEĞİL, tüm iş parçacıkları için ikinci şanslı istisna yakalayıcı.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Write("AppDomain.UnhandledException", e.ExceptionObject as Exception, e.IsTerminating);

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("TaskScheduler.UnobservedTaskException", e.Exception, isTerminating: false);
            // Marking it observed keeps the exception from being raised again once it has been
            // logged.
            e.SetObserved();
        };
    }

    /// <summary>
    /// WPF <c>Dispatcher</c> üzerindeki yakalanmamış istisnaları yazar — yalnızca bir
    /// <see cref="Application"/>'ı olan süreç için.
    /// </summary>
    public static void InstallDispatcher(Application app)
    {
        // Handled is set for every exception, so the UI keeps running after any error it logs.
        app.DispatcherUnhandledException += (_, e) =>
        {
            Write("Dispatcher.UnhandledException", e.Exception, isTerminating: false);
            // İstisna işlenmiş sayılır; süreç kapanmaz.
            e.Handled = true;
        };
    }
}
