using System.Runtime.Versioning;
using CalveTia.App.Agent;
using CalveTia.App.Capture;
using CalveTia.App.Config;
using CalveTia.App.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace CalveTia.App.Startup;

/// <summary>
/// Hizmet modu giriş noktası (<c>CalveTia.exe --service</c>).
/// <para>
/// Windows hizmeti olarak kayıtlıyken SCM bu modu başlatır. Hizmet önce
/// <see cref="WindowStationAccess.TryAttachToInteractiveWindowStation"/> ile
/// etkileşimli pencere istasyonuna bağlanmayı dener.
/// </para>
/// <para>
/// Bu modda UI hiç yüklenmez — yalnızca <see cref="ControlChannelClient"/>
/// (ajan) döngüsünü taşıyan bir işçi (worker) çalışır.
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
public static class ServiceHost
{
    /// <summary>
    /// Returns 0 only after the host has shut down normally; exceptions from the host are not
    /// caught here.
    /// </summary>
    public static async Task<int> RunAsync(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        // This name must equal ServiceInstaller.ServiceName, the name registered with sc.exe, so
        // the host and the service record agree.
        builder.Services.AddWindowsService(o => o.ServiceName = ServiceInstaller.ServiceName);
        builder.Services.AddHostedService<ControlChannelHostedService>();

        var host = builder.Build();
        try
        {
            await host.RunAsync();
            return 0;
        }
        finally
        {
            if (host is IDisposable d) d.Dispose();
        }
    }

    /// <summary>
    /// <see cref="BackgroundService"/> tabanlı sarmalayıcı: hizmet durdurulduğunda
    /// iptal sinyalini <see cref="ControlChannelClient.RunForeverAsync"/>'e iletir.
    /// </summary>
    private sealed class ControlChannelHostedService(ILogger<ControlChannelHostedService> logger) : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // A failed attach is only reported; the agent still starts, with capture and input
            // possibly limited.
            if (WindowStationAccess.TryAttachToInteractiveWindowStation(out var stationStatus))
            {
                Report("Etkileşimli pencere istasyonuna (winsta0) bağlanıldı.");
            }
            else
            {
                Report($"winsta0'a bağlanılamadı ({stationStatus}); ekran yakalama/girdi kısıtlı olabilir.");
            }

            var settings = AppSettings.Load();
            var identity = new IdentityStore().Load();
            if (identity is null)
            {
                Report("Cihaz kimliği bulunamadı. Hizmet, yalnızca CalveTia önce EN AZ BİR KEZ etkileşimli olarak çalıştırılıp kayıt tamamlandıktan sonra çalışabilir.");
                // Kayıt sonradan oluşturulduğunda fark edip başlamak için periyodik kontrol.
                while (identity is null && !stoppingToken.IsCancellationRequested)
                {
                    // Polls every 30 seconds. A stop request during the delay ends the method with
                    // an OperationCanceledException.
                    await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
                    identity = new IdentityStore().Load();
                }
                // If a stop was requested, no agent is started even when an identity has just
                // appeared.
                if (stoppingToken.IsCancellationRequested) return;
            }

            var accessPasswordStore = new AccessPasswordStore();
            // identity is not null here, because the loop only exits with one or through the
            // return above.
            var agent = new ControlChannelClient(settings, identity!, accessPasswordStore, Report);
            await agent.RunForeverAsync(stoppingToken);
        }

        private void Report(string message)
        {
            logger.LogInformation("{Message}", message);
            try
            {
                // Only IOException is swallowed. Timestamps are UTC in round-trip format.
                File.AppendAllText(
                    Path.Combine(AppPaths.LogDirectory, "service.log"),
                    $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
            }
            catch (IOException)
            {
                // Günlük yazılamasa bile hizmetin çalışmasını engellemesin.
            }
        }
    }
}
