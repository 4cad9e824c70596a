/*
 * Most members return one raw value that matches an IHealthCheckData property. The OS update
 * check, biometric state, CalriLia report and Bluetooth status come back as tasks and must be
 * awaited.
 */
using ObmeLia.Utilities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObmeLia.Health
{
    /// <summary>
    /// Reads this device's health values; each platform supplies its own implementation.
    /// </summary>
    public interface IHealthInformationService
    {
        string GetUniqueSystemId();
        string GetOperatingSystem();
        string GetOperatingSystemEdition();
        IWindowsVersion GetOperatingSystemVersion();
        string GetOperatingSystemBuildVersion();
        string GetDistroName();
        /// <summary>
        /// checkOnline defaults to false, so callers must ask for the online check explicitly.
        /// </summary>
        Task<bool> IsOperatingSystemUpToDate(bool checkOnline = false);
        string GetApplicationName();
        string GetApplicationVersion();
        string GetDeviceName();
        /// <summary>
        /// Returns bool?, so the answer may be null; the owner argument is optional, matching
        /// browserProcessOwner in PerformHealthCheck.
        /// </summary>
        bool? IsPasswordSet(string browserProcessOwner = null);
        Task<bool> IsBiometricEnabled();
        bool IsEncryptionEnabled();
        bool IsFirewallEnabled();
        IEnumerable<SecurityAgent> GetSecurityAgents();
        bool IsScreenLockEnabled();
        int SecondsBeforeScreenLock();
        bool IsVirtualMachine();
        string GetDomainDnsName();
        string GetHostName();
        string GetMachineGuid();
        /// <summary>
        /// The domain and host names are passed in rather than read here, so callers must supply
        /// them first.
        /// </summary>
        string GetDomainSid(string domainName, string hostName);
        string GetComputerSid(string hostName);
        string GetIntuneId();
        string GetAmpGuid();
        string GetWorkspaceOneClientId();
        string GetNetFrameworkVersion();
        IEnumerable<string> GetWiFiFingerprint(string userName);
        bool GetWiFiFingerprintIncludesBssid();
        int? GetWiFiFingerprintAgeSeconds();
        Task<CalriLiaHealthReport> GetCalriLiaHealthReport();
        /// <summary>
        /// Takes the same desktop session key and regenerate flag that PerformHealthCheck accepts
        /// as desktopSessionKey and regenDesktopSession.
        /// </summary>
        string GetDesktopSessionToken(string desktopSessionKey, bool shouldRegenDesktopSessionToken);
        HealthCheckBrowserProcessSignatureInfo GetBrowserSignatureInfo(string browserFilename);
        bool GetSupportsHardwareSecurity();
        Task<string> GetBluetoothStatus();
        bool IsWindowsServer();
        bool IsMdmDevice();
    }
}
