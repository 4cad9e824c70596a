/*
 * Immutable record of one scanned network: BSSID, SSID and signal strength in dBm (for example
 * -60), all fixed at construction.
 */
namespace ObmeLia.WiFi
{
    public class WiFiNetwork : IWiFiNetwork
    {
        public WiFiNetwork(string bssid, string ssid, double networkRssiInDecibelMilliwatts)
        {
            Bssid = bssid;
            Ssid = ssid;
            NetworkRssiInDecibelMilliwatts = networkRssiInDecibelMilliwatts;
        }

        public string Ssid { get; }

        public string Bssid { get; }

        public double NetworkRssiInDecibelMilliwatts { get; }
    }
}
