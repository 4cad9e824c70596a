/*
 * Read-only view of one check's results: identity, OS, browser and origin context, security
 * settings, timings and Wi-Fi data.
 */
using ObmeLia.Communication;
using System;
using System.Collections.Generic;

namespace ObmeLia.Health
{
    /// <summary>
    /// The results of one health check, as HealthCheckData holds them.
    /// </summary>
    public interface IHealthCheckData
    {
        string BluetoothStatus { get; }
        string BrowserLabel { get; }
        HealthCheckBrowserProcessInfo BrowserProcessInfo { get; }
        string BrowserProcessName { get; }
        string BrowserVersion { get; }
        CalriLiaHealthReport CalriLiaHealthReport { get; }
        CommunicationScheme CommunicationScheme { get; }
        HealthCheckDesktopSession DesktopSession { get; }
        string DeviceId { get; }
        string DeviceName { get; }
        string DistroName { get; }
        string DomainName { get; }
        /// <summary>
        /// Both timestamps and the length in milliseconds are exposed, so the duration can be read
        /// without subtracting.
        /// </summary>
        DateTime HealthCheckEndTimestamp { get; }
        double HealthCheckLengthMillis { get; }
        DateTime HealthCheckStartTimestamp { get; }
        string HostName { get; }
        string HttpOrigin { get; }
        HealthCheckIdentifiers Identifiers { get; }
        HealthCheckDurations IndividualHealthCheckDurations { get; }
        bool IsBiometricEnabled { get; }
        bool IsEncryptionEnabled { get; }
        bool IsFirewallEnabled { get; }
        bool IsMdmDevice { get; }
        /// <summary>
        /// These two flags are nullable, unlike the rest, so either can carry no answer instead of
        /// false; IHealthInformationService.IsPasswordSet likewise returns bool?.
        /// </summary>
        bool? IsOperatingSystemUpToDate { get; }
        bool? IsPasswordSet { get; }
        bool IsScreenLockEnabled { get; }
        bool IsVirtualMachine { get; }
        bool IsWindowsServer { get; }
        string MdmIdentityCollectionErrors { get; }
        string NetFrameworkVersion { get; }
        string OSEdition { get; }
        string OSVersion { get; }
        string OperatingSystem { get; }
        ReportingIdentifiers ReportingIdentifiers { get; }
        int SecondsBeforeScreenLock { get; }
        IEnumerable<SecurityAgent> SecurityAgents { get; }
        bool SupportsAutoRegistration { get; }
        bool SupportsHardwareSecurity { get; }
        HealthCheckSystemConfiguration SystemConfiguration { get; }
        HealthCheckUserConfiguration UserConfiguration { get; }
        string ValnovanClientVersion { get; }
        /// <summary>
        /// The fingerprint, its age and whether it includes BSSIDs belong together; the age is
        /// nullable, as GetWiFiFingerprintAgeSeconds returns int?.
        /// </summary>
        IEnumerable<string> WiFiFingerprint { get; }
        int? WiFiFingerprintAgeSeconds { get; }
        bool WiFiFingerprintIncludesBssid { get; }

        /// <summary>
        /// Callers must use the object Merge returns; the interface offers only getters, so no
        /// other result of the merge is visible through it.
        /// </summary>
        IHealthCheckData Merge(IHealthCheckData oldData);
        string GetNonIdentifyingHealthCheckData();
    }
}
