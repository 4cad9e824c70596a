using ObmeLia.Configuration;
using ObmeLia.WiFi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Scans Wi-Fi networks through nmcli and turns them into salted fingerprints.
    /// </summary>
    public class WiFiService : IWiFiService
    {
        private readonly IHashingService HashingService;
        private readonly IProcessService? ProcessService;

        public WiFiService(IHashingService hashingService, IProcessService? processService = null)
        {
            HashingService = hashingService;
            ProcessService = processService;
        }

        /// <summary>
        /// Synchronous method to scan for available Wi-Fi networks
        /// </summary>
        public async Task<IEnumerable<IWiFiNetwork>> ScanForAvailableNetworks()
        {
            List<WiFiNetwork> networks = new List<WiFiNetwork>();

            // With no process service the output is empty and the scan returns no networks.
            var commandOutput = ProcessService?.RunCommandGetOutput("nmcli", "dev wifi list --rescan yes") ?? "";
            //     01:23:45:67:89:AB  My Wi-Fi  Infra 1 130 Mbit/s 100     ▂▄▆█  WPA2 802.1X
            var regexPattern = @"[\s*]*([\d:ABCDEF]*)\s*(.*?)\s*Infra\s*\d*\s*\d* \w*\/s\s*(\d*).*";
            foreach (Match match in Regex.Matches(commandOutput, regexPattern))
            {
                var network = new WiFiNetwork(match.Groups[1].Value, match.Groups[2].Value.Trim(), Convert.ToDouble(match.Groups[3].Value));
                // The rescan can list the same SSID and BSSID pair more than once; only the first
                // one is kept.
                if (networks.Find(n => n.Ssid == network.Ssid && n.Bssid == network.Bssid) == null)
                {
                    networks.Add(network);
                }
            }

            return await Task.FromResult(networks);
        }

        /// <summary>
        /// Sorts the list of Wi-Fi networks by signal strength
        /// </summary>
        /// <param name="networks"></param>
        /// <returns></returns>
        public IEnumerable<IWiFiNetwork> SortNetworksBySignalStrength(IEnumerable<IWiFiNetwork> networks)
        {
            return networks.OrderByDescending(network => network.NetworkRssiInDecibelMilliwatts);
        }

        /// <summary>
        /// Generates a fingerprint from the provided list of Wi-Fi networks
        /// </summary>
        /// <param name="networks"></param>
        /// <returns></returns>
        public IEnumerable<string> GenerateFingerprint(IEnumerable<IWiFiNetwork> networks, string salt)
        {
            // We require the device to provide a salt that will help prevent replay attacks.
            if (string.IsNullOrEmpty(salt))
            {
                throw new ArgumentException("Missing salt");
            }

            // An empty list returns no hashes before Min is called, because Min throws on an empty
            // sequence.
            if (!networks.Any())
            {
                return Enumerable.Empty<string>();
            }

            var networksSortedBySignalStrength = SortNetworksBySignalStrength(networks).Take(Constants.WiFi.MaxNetworksForFingerprint); // Pick the strongest networks
            var hashedStrings = new List<string>();

            // This is a min-hash: each i acts as a separate hash function, giving 100 values of 8
            // hex digits each, so two nearby sets of networks share many of those values.
            for (var i = 0; i < Constants.WiFi.FingerprintSize; i++)
            {
                // Compute the chosen function on the strings along with the salt and keep the minimum.
                // This prevents a malicious actor from replaying the hash list and being able to be
                // categorized as from the same device.
                var resultOfHash = networksSortedBySignalStrength.Select(network =>
                                        BitConverter.ToUInt32(HashingService.ComputeSha256Hash(
                                            Encoding.UTF8.GetBytes($"{i}:{salt}:{network.Ssid}:{network.Bssid}")),
                                        0))
                                   .Min();
                // Convert it to a hex string
                hashedStrings.Add(resultOfHash.ToString("x8"));
            }
            return hashedStrings;
        }
    }
}
