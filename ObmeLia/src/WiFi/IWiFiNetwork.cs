/*
 * A WiFi network's SSID, BSSID and signal strength in dBm.
 */
using System;

namespace ObmeLia.WiFi
{
    public interface IWiFiNetwork
    {
        String Ssid { get; }
        String Bssid { get; }

        double NetworkRssiInDecibelMilliwatts { get; }
    }
}
