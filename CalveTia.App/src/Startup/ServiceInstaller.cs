/*
 * Manages the Windows service for the app by combining sc.exe child processes, which write the
 * service configuration, with ServiceController, which reads status and starts or stops the
 * service. InstallAndStart uses IsInstalled to choose between sc config and sc create, then starts
 * the service and waits for it to run. StopAndRemove stops a running service before deleting it.
 * Both public actions report failure as a (false, message) pair instead of throwing for the
 * exception types they catch, and both send every sc.exe call through Run.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.ServiceProcess;

namespace CalveTia.App.Startup;

/// <summary>
/// CalveTia'i bir Windows hizmeti (<c>CalveTia</c>) olarak kaydeder, başlatır,
/// durdurur ve kaldırır.
/// </summary>
/// <remarks>
/// Kayıt/yapılandırma/kaldırma işlemleri <c>sc.exe</c> üzerinden yapılır; hizmet,
/// <c>--service</c> argümanıyla <see cref="ServiceHost"/>'u çalıştırır.
/// </remarks>
[SupportedOSPlatform("windows")]
public static class ServiceInstaller
{
    /// <summary>
    /// Public so the service host can register under the same name that sc.exe and
    /// ServiceController use here.
    /// </summary>
    public const string ServiceName = "CalveTia";
    private const string DisplayName = "CalveTia Erişim Servisi";
    private const string Description = "Example Vendor CalveTia — uzaktan erişim arka plan hizmeti.";

    public static bool IsInstalled()
    {
        try
        {
            // The name is matched case-insensitively because Windows service names are not
            // case-sensitive.
            return ServiceController.GetServices()
                .Any(s => string.Equals(s.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase));
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // SCManager erişim hatası "kurulu değil" olarak değerlendirilir.
            return false;
        }
    }

    public static bool IsRunning()
    {
        try
        {
            // For a service that does not exist, reading Status throws InvalidOperationException,
            // which the catch turns into false.
            using var controller = new ServiceController(ServiceName);
            return controller.Status == ServiceControllerStatus.Running;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Hizmet kuruluysa yapılandırmasını günceller, değilse otomatik başlayan bir
    /// LocalSystem hizmeti olarak kaydeder; ardından hizmeti başlatır.
    /// </summary>
    public static (bool Success, string? Error) InstallAndStart(string exePath)
    {
        try
        {
            // Example: C:\App\CalveTia.exe gives "C:\App\CalveTia.exe" --service. The inner
            // quotes are escaped and the whole value is quoted again, so sc.exe stores the path
            // with its quotes.
            var binPath = $"\"{exePath}\" --service";
            var escapedBinPath = binPath.Replace("\"", "\\\"");
            if (IsInstalled())
            {
                // Reapplying binPath, start type and account on an existing service points it at
                // the given exePath, for example after the executable has moved. sc.exe requires
                // the space after each "name=".
                var (code, output) = Run("config", $"{ServiceName} binPath= \"{escapedBinPath}\" start= auto obj= LocalSystem");
                if (code != 0)
                {
                    return (false, string.Format(Resources.Strings.ServiceInstaller_ConfigFailed, code, output));
                }
            }
            else
            {
                // Only a newly created service gets a display name, description and failure
                // actions. The exit codes of the two follow-up calls are ignored.
                var (code, output) = Run("create", $"{ServiceName} binPath= \"{escapedBinPath}\" start= auto obj= LocalSystem DisplayName= \"{DisplayName}\"");
                if (code != 0)
                {
                    return (false, string.Format(Resources.Strings.ServiceInstaller_CreateFailed, code, output));
                }
                Run("description", $"{ServiceName} \"{Description}\"");
                // The failure count resets after 86400 seconds. The first crash restarts after
                // 5000 ms, the second after 15000 ms and later ones after 60000 ms.
                Run("failure", $"{ServiceName} reset= 86400 actions= restart/5000/restart/15000/restart/60000");
            }

            using var controller = new ServiceController(ServiceName);
            // Refresh drops any cached status so the Running check reflects the service's state
            // after the sc.exe changes.
            controller.Refresh();
            if (controller.Status != ServiceControllerStatus.Running)
            {
                controller.Start();
            }
            // If the service is not running within 15 seconds, a TimeoutException is thrown and
            // returned as the error message.
            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            return (true, null);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or System.ServiceProcess.TimeoutException)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Kuruluysa önce durdurur, sonra kaldırır. Zaten kurulu değilse sessizce başarılı
    /// döner.
    /// </summary>
    public static (bool Success, string? Error) StopAndRemove()
    {
        try
        {
            if (IsInstalled())
            {
                try
                {
                    using var controller = new ServiceController(ServiceName);
                    // A service that is already stopped is not sent a Stop request, so only
                    // running or pending services are waited on.
                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        controller.Stop();
                        controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException)
                {
                    // Durdurma başarısız olsa bile silmeyi denemeye devam et.
                }
                // Deletion runs even when stopping failed or timed out, because that catch is
                // empty.
                var (code, output) = Run("delete", ServiceName);
                if (code != 0)
                {
                    return (false, string.Format(Resources.Strings.ServiceInstaller_RemoveFailed, code, output));
                }
            }
            return (true, null);
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            return (false, ex.Message);
        }
    }

    private static (int ExitCode, string Output) Run(string verb, string args)
    {
        var startInfo = new ProcessStartInfo("sc.exe", $"{verb} {args}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("sc.exe başlatılamadı.");
        // Standard output and error are joined and trimmed so the text can be inserted directly
        // into the formatted failure messages.
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit(15_000);
        return (process.ExitCode, output.Trim());
    }
}
