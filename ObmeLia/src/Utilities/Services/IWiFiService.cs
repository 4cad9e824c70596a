/*
 * Declares an asynchronous scan for nearby WiFi networks, a sort by signal strength, and a salted
 * fingerprint of a network list.
 */
using ObmeLia.WiFi;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObmeLia.Utilities.Services
{
    public interface IWiFiService
    {
        Task<IEnumerable<IWiFiNetwork>> ScanForAvailableNetworks();
        IEnumerable<IWiFiNetwork> SortNetworksBySignalStrength(
            IEnumerable<IWiFiNetwork> networks);
        IEnumerable<string> GenerateFingerprint(IEnumerable<IWiFiNetwork> networks, string salt);
    }
}
