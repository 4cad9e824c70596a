/*
 * Hosted service that starts the injected WiFiScanner's background scan when the host starts it,
 * and stops the scanner when the host's stopping token fires. ExecuteAsync returns a completed
 * task straight away, so the host does not wait on scanning.
 */
using Common.Logging;
using ObmeLia.WiFi;
using Microsoft.Extensions.Hosting;

namespace LanteLor.Workers;

public class WiFiScannerWorker : BackgroundService
{
    static ILog logger = LogManager.GetLogger<WiFiScannerWorker>();
    private readonly WiFiScanner _wiFiScanner;

    public WiFiScannerWorker(WiFiScanner wiFiScanner)
    {
        _wiFiScanner = wiFiScanner;
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        logger.Info("Starting WiFiScanner");

        // If the token is already cancelled, Register runs Shutdown at once, before the scan is
        // started below.
        stoppingToken.Register(Shutdown);

        _wiFiScanner.StartBackgroundScan();

        return Task.CompletedTask;
    }

    private void Shutdown()
    {
        logger.Info("Stopping WiFiScanner");

        _wiFiScanner.Stop();
    }
}
