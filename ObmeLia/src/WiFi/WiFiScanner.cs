/*
 * Keeps the health data cache supplied with fresh Wi-Fi scan results on a timer. The timer runs
 * one-shot, first after the initial interval and then re-armed by the handler with the regular
 * interval once each scan finishes, so one scan completes before the next is scheduled. A failed
 * scan is swallowed and leaves the cached networks as they were.
 */
using Common.Logging;
using ObmeLia.Configuration;
using ObmeLia.Health;
using ObmeLia.Utilities;
using ObmeLia.Utilities.Services;
using System;
using System.Timers;

namespace ObmeLia.WiFi
{
    public class WiFiScanner
    {
        private static readonly ILog logger = LogManager.GetLogger<WiFiScanner>();

        private readonly string Salt;
        private readonly IWiFiService WiFiService;
        private IHealthDataCache HealthDataCache;
        private ITimer Timer;

        public WiFiScanner(string salt,
            IWiFiService wiFiService,
            IHealthDataCache healthDataCache,
            ITimer timer = null)
        {
            Salt = salt;
            WiFiService = wiFiService;
            HealthDataCache = healthDataCache;
            Timer = timer ?? new TimerAdapter();
        }

        public void StartBackgroundScan()
        {
            Timer.Interval = Constants.WiFi.InitialScanIntervalInMillis;
            // One-shot: the timer fires once and OnElapsedTime re-arms it, so a slow scan cannot
            // overlap the next tick.
            Timer.AutoReset = false;
            Timer.Elapsed += OnElapsedTime;
            Timer.Start();
        }

        public void Stop()
        {
            // Unsubscribed, so a scan still running when Stop is called schedules no further scan.
            Timer.Elapsed -= OnElapsedTime;
            Timer.Stop();
        }

        private async void OnElapsedTime(object sender, ElapsedEventArgs e)
        {
            try
            {
                var wifiNetworks = await WiFiService.ScanForAvailableNetworks();
                // The cache is written only after a successful scan, and the BSSID flag is set
                // together with the new list.
                HealthDataCache.WiFiNetworks = wifiNetworks;
                HealthDataCache.WiFiFingerprintIncludesBssid = true;
            }
            catch (Exception)
            {
            }
            finally
            {
                // Stop and Start reset the countdown to the new scan interval, which
                // still applies when the scan fails.
                Timer.Stop();
                Timer.Interval = Constants.WiFi.ScanIntervalInMillis;
                Timer.Start();
            }
        }
    }
}
