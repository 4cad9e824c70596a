using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Common.Logging;
using ObmeLia.Utilities;
using ObmeLia.Utilities.Services;
using ObmeLia.WiFi;
using System.Collections.Generic;
using System.Reflection;
using System.Net;
using System.Text.RegularExpressions;
using ObmeLia.Enums;

namespace ObmeLia.Health
{
    public class LinuxHealthInformationService : IHealthInformationService
    {
        private static ILog logger = LogManager.GetLogger<LinuxHealthInformationService>();
        /// <summary>
        /// Accepts letters, digits, dot, underscore and hyphen, with no leading hyphen and an
        /// optional trailing dollar sign. Only names that pass are placed inside the quoted passwd
        /// argument, so no quote or whitespace reaches the command line.
        /// </summary>
        private static readonly Regex ValidUsername = new Regex(@"^[A-Za-z0-9._][A-Za-z0-9._-]*\$?$");
        private readonly IDmiDecodeService dmiDecodeService;
        private readonly IEncryptionService luksEncryptionService;
        private readonly IProcessService processService;
        private readonly IPlatformService platformService;
        private readonly IFirewallService firewallService;
        private readonly IHealthDataCache healthDataCache;
        private readonly IWiFiService wiFiService;
        private readonly IUserService userService;
        private readonly ITpmConnector tpmConnector;

#pragma warning disable 1591
        public LinuxHealthInformationService(IDmiDecodeService dmiDecodeService, IEncryptionService luksEncryptionService, IProcessService processService, IPlatformService platformService,
            IFirewallService firewallService, IHealthDataCache healthDataCache, IWiFiService wiFiService, IUserService userService, ITpmConnector tpmConnector)
        {
            this.dmiDecodeService = dmiDecodeService;
            this.luksEncryptionService = luksEncryptionService;
            this.processService = processService;
            this.platformService = platformService;
            this.firewallService = firewallService;
            this.healthDataCache = healthDataCache;
            this.wiFiService = wiFiService;
            this.userService = userService;
            this.tpmConnector = tpmConnector;
        }
#pragma warning restore 1591

        /// <summary>
        /// Return this machine's DMI-decoded (SMBIOS) product UUID.
        /// The SMBIOS uuid should be stable across OS re-installs.
        /// </summary>
        public string GetUniqueSystemId()
        {
            // This is the same value GetMachineGuid returns, so both identifiers always agree.
            return dmiDecodeService.SystemUuid;
        }

        /// <summary>
        /// Return the operating system name.
        /// </summary>
        public string GetOperatingSystem()
        {
            return "linux";
        }

        /// <summary>
        /// Not supported on Linux, returns null
        /// </summary>
        public string GetOperatingSystemEdition()
        {
            return null;
        }

        /// <summary>
        /// Obtain a LinuxVersion object for this machine's distribution version.
        /// </summary>
        /// <returns>LinuxVersion object for this computer</returns>
        public IWindowsVersion GetOperatingSystemVersion()
        {
            try
            {
                // A missing distro version becomes an empty string, so the LinuxVersion is never
                // built from null.
                return new LinuxVersion(platformService.DistroVersion ?? "");
            }
            catch (Exception e)
            {
                logger.Error("Failed to obtain OS version", e);
                //Return an empty version.
                return new LinuxVersion("");
            }
        }

        /// <summary>
        /// Not supported on Linux, returns null
        /// </summary>
        public string GetOperatingSystemBuildVersion()
        {
            return null;
        }

        /// <summary>
        /// Return the lowercased distribution name, or "linux" if it is unknown
        /// </summary>
        /// <returns></returns>
        public string GetDistroName()
        {
            string distro = null;

            try {
                distro = platformService.DistroName;
            }
            catch (Exception e) {
                logger.Error("Failed to obtain OS distro name", e);
            }

            // Both a null name (including after a caught error) and an empty name fall through to
            // the generic "linux".
            if(!String.IsNullOrEmpty(distro)) {
                return distro.ToLower();
            }

            return "linux";
        }
        /// <summary>
        /// Determine if OS is up to date
        /// </summary>
        /// <param name="checkOnline"></param>
        /// <returns></returns>
        public async Task<bool> IsOperatingSystemUpToDate(bool checkOnline)
        {
            // Update status is not checked on this platform, so the result is always true whatever
            // checkOnline is.
            return await Task.FromResult(true);
        }

        /// <summary>
        /// Obtain app name
        /// </summary>
        public string GetApplicationName()
        {
            return "LanteLor";
        }

        /// <summary>
        /// Obtain assembly version for the reporting app
        /// </summary>
        public string GetApplicationVersion()
        {
            // The entry assembly can be null when the code is hosted by unmanaged code, so that
            // case is logged and returns null.
            var version = Assembly.GetEntryAssembly()?.GetName().Version;
            if (version == null)
            {
                logger.Error("Error: unable to get assembly version");
                return null;
            }

            return $"{version.Major}.{version.Minor}.{version.Build}";
        }

        /// <summary>
        /// Obtain device name
        /// </summary>
        public string GetDeviceName()
        {
            return Environment.MachineName;
        }

        /// <summary>
        /// Check if the browser owner, or otherwise every logged in user, is password protected.
        /// Returns false if any checked user has no password.
        /// </summary>
        public bool? IsPasswordSet(string browserProcessOwner = null)
        {
            try
            {
                string[] usernames;
                // A root-owned browser says nothing about the person at the keyboard, so that case
                // falls back to the logged-in users.
                if (!String.IsNullOrEmpty(browserProcessOwner) && browserProcessOwner != "root")
                {
                    logger.Debug("Using username of browser owner (" + browserProcessOwner + ") for password check");
                    usernames = new[] { browserProcessOwner };
                }
                else
                {
                    logger.Debug("Using logged in users for password check");
                    // The users command lists one name per session, separated by whitespace, so a
                    // person with two terminals appears twice.
                    var loggedInUsers = processService.RunCommandGetOutput("users", "", true).Trim();
                    if (String.IsNullOrEmpty(loggedInUsers))
                    {
                        logger.Error("Failed to get password status: `users` returned empty string. Failing open");
                        // No session list means nothing can be judged, so the check reports a
                        // password rather than flag the device.
                        return true;
                    }
                    // Split with no arguments breaks on any whitespace, and Distinct keeps one
                    // passwd call per account. For example "alice alice bob" gives two checks.
                    usernames = loggedInUsers.Split().Distinct().ToArray();
                }

                foreach (var username in usernames)
                {
                    // Names that fail the pattern are skipped, not counted as unprotected, so a
                    // list holding only such names returns true.
                    if (!ValidUsername.IsMatch(username))
                    {
                        logger.Warn("Skipping password check for invalid username");
                        continue;
                    }
                    var passwdStatus = processService.RunCommandGetOutput("/usr/bin/passwd", $"--status \"{username}\"", true);
                    // In passwd status output the field after the name is the password state, and
                    // NP marks an account with no password. One such account makes the whole
                    // result false.
                    if (passwdStatus.Contains(username + " NP"))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                logger.Error("Failed to obtain password status", e);
                // Unlike the empty session list, a thrown error here reports the device as
                // unprotected.
                return false;
            }
        }

        /// <summary>
        /// Not supported on Linux, returns false
        /// </summary>
        /// <returns></returns>
        public async Task<bool> IsBiometricEnabled()
        {
            return await Task.FromResult(false);
        }

        /// <summary>
        /// Check if LUKS encryption is enabled
        /// </summary>
        public bool IsEncryptionEnabled()
        {
            return luksEncryptionService.IsEnabled();
        }

        /// <summary>
        /// Check if the firewall is enabled
        /// </summary>
        public bool IsFirewallEnabled()
        {
            return firewallService.IsFirewallEnabled();
        }

        /// <summary>
        /// Not supported on Linux, returns an empty list
        /// </summary>
        public IEnumerable<SecurityAgent> GetSecurityAgents()
        {
            return Enumerable.Empty<SecurityAgent>();
        }

        /// <summary>
        /// Return false
        /// </summary>
        /// <returns>False</returns>
        public bool IsScreenLockEnabled()
        {
            return false;
        }

        /// <summary>
        /// Always return 0
        /// </summary>
        public int SecondsBeforeScreenLock()
        {
           return 0; 
        }

        /// <summary>
        /// Return false for virtual machine status
        /// </summary>
        public bool IsVirtualMachine()
        {
            return false;
        }

        /// <summary>
        /// return user domain name
        /// </summary>
        public string GetDomainDnsName()
        {
            return Environment.UserDomainName;
        }

        /// <summary>
        /// return hostname
        /// </summary>
        public string GetHostName()
        {
            return System.Net.Dns.GetHostName();
        }

        /// <summary>
        /// return DMIDecoded (SMBIOS) product UUID
        /// </summary>
        public string GetMachineGuid()
        {
            return dmiDecodeService.SystemUuid;
        }

        /// <summary>
        /// Not supported on Linux, returns null
        /// </summary>
        public string GetDomainSid(string domainName, string hostName)
        {
            return null;
        }

        /// <summary>
        /// Not supported on Linux, returns null
        /// </summary>
        public string GetComputerSid(string hostName)
        {
            return null;
        }

        /// <summary>
        /// Not supported on Linux, returns null
        /// </summary>
        public string GetIntuneId()
        {
            return null;
        }

        /// <summary>
        /// Not supported on Linux, returns null
        /// </summary>
        public string GetAmpGuid()
        {
            return null;
        }

        /// <summary>
        /// Not supported on Linux, returns null
        /// </summary>
        /// <returns></returns>
        public string GetWorkspaceOneClientId()
        {
            return null;
        }

        /// <summary>
        /// return CLR version
        /// </summary>
        public string GetNetFrameworkVersion()
        {
            return Environment.Version.ToString();
        }

        /// <summary>
        /// Generate a WiFi fingerprint
        /// </summary>
        public IEnumerable<string> GetWiFiFingerprint(string userName)
        {
            try
            {
                var wifiNetworks = healthDataCache.WiFiNetworks;
                // The salt is per user, so the same networks give different fingerprints for
                // different users.
                var salt = userService.GetAndStoreSalt(userName);
                return wiFiService.GenerateFingerprint(wifiNetworks, salt);
            }
            catch (Exception e)
            {
                logger.Error("Error generating WiFiFingerprint", e);
                // Null, not an empty list, marks a failed fingerprint, so callers can tell "no
                // networks" from "could not compute".
                return null;
            }
        }

        /// <summary>
        /// Return cache's record of whether WiFiFingerprint includes Bssid/Mac addresses
        /// </summary>
        public bool GetWiFiFingerprintIncludesBssid()
        {
            return healthDataCache.WiFiFingerprintIncludesBssid;
        }
        /// <summary>
        /// Returns the age of WiFI Fingerprint data in seconds from now.
        /// </summary>
        /// <returns></returns>
        public int? GetWiFiFingerprintAgeSeconds()
        {
            // If WiFiFingerprintLastUpdated is null, return null
            if (healthDataCache.WiFiFingerprintLastUpdated == null)
            {
                return null;
            }
            // return number of seconds in Int form
            return Convert.ToInt32((DateTime.Now - healthDataCache.WiFiFingerprintLastUpdated).Value.TotalSeconds);
        }

        public Task<CalriLiaHealthReport> GetCalriLiaHealthReport()
        {
            // A report built with null, meaning no connection data is available on this platform.
            return Task.FromResult(new CalriLiaHealthReport(null));
        }

        public string GetDesktopSessionToken(string desktopSessionKey, bool shouldRegenDesktopSessionToken)
        {
            return null;
        }

        /// <summary>
        /// Not supported on Linux, returns empty object
        /// </summary>
        public HealthCheckBrowserProcessSignatureInfo GetBrowserSignatureInfo(string browserFilename)
        {
            // The signature is reported as not verified, with every detail field null.
            return new HealthCheckBrowserProcessSignatureInfo(false, null, null, null, null);
        }

        public bool GetSupportsHardwareSecurity()
        {
            return false;
        }

        public Task<string> GetBluetoothStatus()
        {
            // Bluetooth state is not read on this platform, so the fixed Unknown value is sent in
            // its API string form.
            return Task.FromResult(BluetoothStatus.Unknown.ToApiString());
        }

        public bool IsWindowsServer()
        {
            return false;
        }
        public bool IsMdmDevice()
        {
            return false;
        }
    }
}
