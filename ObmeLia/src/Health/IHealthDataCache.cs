using ObmeLia.WiFi;
using System;
using System.Collections.Generic;

namespace ObmeLia.Health
{
    /// <summary>
    /// Wi-Fi data shared between the background scanner and the health checks.
    /// </summary>
    public interface IHealthDataCache
    {
        DateTime? WiFiFingerprintLastUpdated { get; }
        bool WiFiFingerprintIncludesBssid { get; set; }
        IEnumerable<string> WiFiFingerprint { get; set; }
        IEnumerable<IWiFiNetwork> WiFiNetworks { get; set; }
    }
}
