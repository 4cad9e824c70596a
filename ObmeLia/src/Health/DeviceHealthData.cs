/*
 * Defines the serializable records of a device health check and the helpers around them.
 * HealthCheckData is the root: its DataMember properties map to snake_case keys, and it owns
 * nested records for per-check durations, identifiers, system and user configuration, desktop
 * session, browser process signature and reporting identifiers, which the plain constructor
 * creates empty. Other constructors derive a record from an earlier IHealthCheckData, build a
 * placeholder with unknown health, or swap in fresh reporting identifiers, and Merge carries one
 * value forward from an older record. HealthCheckRetry resends such placeholders on a timer until
 * a retry limit, SecurePayload wraps base64 text with its signatures, and HealthDataCache holds
 * the latest Wi-Fi data behind locks.
 */
using ObmeLia.Communication;
using ObmeLia.Configuration;
using ObmeLia.WiFi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace ObmeLia.Health
{
    [DataContract]
    public class HealthCheckBrowserProcessSignatureInfo
    {
        [DataMember(Name = "valid")]
        public bool Valid { get; internal set; }

        [DataMember(Name = "common_name")]
        public string CommonName { get; internal set; }

        [DataMember(Name = "team_id")]
        public string TeamID { get; internal set; }

        [DataMember(Name = "signature_check_reason")]
        public string SignatureCheckReason { get; internal set; }

        [DataMember(Name = "windows_file_description")]
        public string FileDescription { get; internal set; }

        /// <summary>
        /// Every parameter is optional, so a bare call gives Valid false and all strings null.
        /// </summary>
        public HealthCheckBrowserProcessSignatureInfo(bool Valid = false, string CommonName = null, string TeamID = null, string SignatureCheckReason = null, string FileDescription = null)
        {
            this.Valid = Valid;
            this.CommonName = CommonName;
            this.TeamID = TeamID;
            this.SignatureCheckReason = SignatureCheckReason;
            this.FileDescription = FileDescription;
        }
    }

    [DataContract]
    public class HealthCheckBrowserProcessInfo
    {
        [DataMember(Name = "signature")]
        public HealthCheckBrowserProcessSignatureInfo Signature { get; internal set; }

        public HealthCheckBrowserProcessInfo()
        {
            // Signature is set right away to a record with Valid false and null strings, so it
            // serializes as an object rather than null.
            this.Signature = new HealthCheckBrowserProcessSignatureInfo(false);
        }
    }

    [DataContract]
    public class HealthCheckData : IHealthCheckData
    {
        /// <summary>
        /// Pattern for both serialized timestamps: 24-hour clock, whole seconds, no zone suffix;
        /// both getters convert to UTC first, so the text is always UTC without saying so.
        /// </summary>
        private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Set from the transactionId argument in all four constructors and never copied from
        /// another record.
        /// </summary>
        [DataMember(Name = "txid")]
        public string TransactionId { get; private set; }

        [DataMember(Name = "device_id")]
        public string DeviceId { get; internal set; }

        [DataMember(Name = "valnovan_client_version")]
        public string ValnovanClientVersion { get; internal set; }

        [DataMember(Name = "is_health_check_retrying")]
        public bool IsHealthCheckRetrying { get; internal set; }

        [DataMember(Name = "os")]
        public string OperatingSystem { get; internal set; }

        [DataMember(Name = "os_edition")]
        public string OSEdition { get; internal set; }

        [DataMember(Name = "os_version")]
        public string OSVersion { get; internal set; }

        // This version is human readable for UI messages
        [IgnoreDataMember]
        public string OSVersionHumanReadable { get; internal set; }

        [DataMember(Name = "os_build")]
        public string OSBuildVersion { get; internal set; }

        [DataMember(Name = "linux_distro")]
        public string DistroName { get; internal set; }

        /// <summary>
        /// Not serialized; Merge treats null as missing and fills it from the older record only in
        /// that case.
        /// </summary>
        [IgnoreDataMember]
        public bool? IsOperatingSystemUpToDate { get; internal set; }

        [DataMember(Name = "device_name")]
        public string DeviceName { get; internal set; }

        [DataMember(Name = "is_password_set")]
        public bool? IsPasswordSet { get; internal set; }  // Duplication with IsScreenLockEnabled on Windows

        [IgnoreDataMember]
        public bool IsBiometricEnabled { get; internal set; }

        [DataMember(Name = "is_encryption_enabled")]
        public bool IsEncryptionEnabled { get; internal set; }

        [DataMember(Name = "is_firewall_enabled")]
        public bool IsFirewallEnabled { get; internal set; }

        /// <summary>
        /// Stays null in records from the plain and unknown-health constructors; the copying
        /// constructor shares the same sequence instance with its source.
        /// </summary>
        [DataMember(Name = "security_agents")]
        public IEnumerable<SecurityAgent> SecurityAgents { get; internal set; }

        [DataMember(Name = "is_screen_lock_enabled")]
        public bool IsScreenLockEnabled { get; internal set; }

        [DataMember(Name = "seconds_before_screen_lock")]
        public int SecondsBeforeScreenLock { get; internal set; }

        /// <summary>
        /// Serialized form of CommunicationScheme, read through its Value and null when no scheme
        /// is set. The empty setter exists because DataContractSerializer needs a set accessor on
        /// data member properties; a value read back during deserialization is discarded and the
        /// getter keeps deriving it.
        /// </summary>
        [DataMember(Name = "communication_scheme")]
        public string CommunicationSchemeString // Duplication with HttpOrigin
        {
            get => this.CommunicationScheme?.Value;
            private set { }
        }

        /// <summary>
        /// Derived from HealthCheckStartTimestamp on every read: converted to UTC (a Local or
        /// Unspecified DateTime is treated as local time) and formatted with TimestampFormat, so
        /// milliseconds are dropped. The empty setter serves the same serializer need as
        /// CommunicationSchemeString.
        /// </summary>
        [DataMember(Name = "health_check_start_timestamp")]
        public string HealthCheckStartTimestampString
        {
            get => this.HealthCheckStartTimestamp.ToUniversalTime().ToString(TimestampFormat);
            private set { }
        }

        /// <summary>
        /// Same derivation as the start string, from HealthCheckEndTimestamp.
        /// </summary>
        [DataMember(Name = "health_check_end_timestamp")]
        public string HealthCheckEndTimestampString
        {
            get => this.HealthCheckEndTimestamp.ToUniversalTime().ToString(TimestampFormat);
            private set { }
        }

        /// <summary>
        /// Stored on its own, not computed from the two timestamps; the unknown-health constructor
        /// fixes it at 0.
        /// </summary>
        [DataMember(Name = "health_check_length_millis")]
        public double HealthCheckLengthMillis { get; internal set; }

        [DataMember(Name = "deployment_track")]
        public string DeploymentTrackName { get; internal set; }

        [IgnoreDataMember]
        public CommunicationScheme CommunicationScheme { get; internal set; }

        [DataMember(Name = "http_origin")]
        public string HttpOrigin { get; internal set; }

        /// <summary>
        /// Kept as DateTime for callers and left out of serialization; the string properties above
        /// emit the UTC text instead.
        /// </summary>
        [IgnoreDataMember]
        public DateTime HealthCheckStartTimestamp { get; internal set; }

        [IgnoreDataMember]
        public DateTime HealthCheckEndTimestamp { get; internal set; }

        [DataMember(Name = "browser_label")]
        public string BrowserLabel { get; internal set; }

        [DataMember(Name = "browser_version")]
        public string BrowserVersion { get; internal set; }

        [DataMember(Name = "browser_process_name")]
        public string BrowserProcessName { get; internal set; }

        // Duplication with IndividualHealthCheckDurations.VirtualMachine
        [DataMember(Name = "is_virtual_machine")]
        public bool IsVirtualMachine { get; internal set; }

        /// <summary>
        /// The copying constructor shares this object rather than creating a new one, so changing a
        /// duration through either record changes both.
        /// </summary>
        [DataMember(Name = "individual_health_check_durations_millis")]
        public HealthCheckDurations IndividualHealthCheckDurations { get; internal set; }

        [DataMember(Name = "domain_name")]
        public string DomainName { get; internal set; }

        [DataMember(Name = "host_name")]
        public string HostName { get; internal set; }

        [DataMember(Name = "dot_net_version")]
        public string NetFrameworkVersion { get; internal set; }

        [DataMember(Name = "identifiers")]
        public HealthCheckIdentifiers Identifiers { get; internal set; }

        [DataMember(Name = "system_configuration")]
        public HealthCheckSystemConfiguration SystemConfiguration { get; internal set; }

        [DataMember(Name = "user_configuration")]
        public HealthCheckUserConfiguration UserConfiguration { get; internal set; }

        [DataMember(Name = "mdm_id_collection_errors")]
        public string MdmIdentityCollectionErrors { get; internal set; }

        [DataMember(Name = "wifi_fingerprint")]
        public IEnumerable<string> WiFiFingerprint { get; internal set; }

        [DataMember(Name = "wifi_fingerprint_includes_bssid")]
        public bool WiFiFingerprintIncludesBssid { get; internal set; }

        [DataMember(Name = "wifi_fingerprint_age_seconds")]
        public int? WiFiFingerprintAgeSeconds { get; internal set; }

        [DataMember(Name = "calrilia")]
        public CalriLiaHealthReport CalriLiaHealthReport {get; internal set;}

        [DataMember(Name = "desktop_session")]
        public HealthCheckDesktopSession DesktopSession { get; internal set; }

        [DataMember(Name = "browser_process_info")]
        public HealthCheckBrowserProcessInfo BrowserProcessInfo { get; internal set; }

        /// <summary>
        /// Publicly settable, unlike its neighbours, and distinct from
        /// ReportingIdentifiers.ComputerKey, which uses the same key name inside
        /// reporting_identifiers; no constructor here sets it.
        /// </summary>
        [DataMember(Name = "compkey")]
        public string ComputerKey { get; set; }

        [DataMember(Name = "supports_hardware_security")]
        public bool SupportsHardwareSecurity { get; internal set; }

        [DataMember(Name = "reporting_identifiers")]
        public ReportingIdentifiers ReportingIdentifiers { get; internal set; }

        [DataMember(Name = "supports_auto_registration")]
        public bool SupportsAutoRegistration { get; internal set; }

        [DataMember(Name = "ble_status")]
        public string BluetoothStatus { get; internal set; }

        [DataMember(Name = "is_windows_server")]
        public bool IsWindowsServer { get; internal set; }

        [DataMember(Name = "is_mdm_device")]
        public bool IsMdmDevice { get; internal set; }


        /// <summary>
        /// Creates every nested record empty, so code filling their fields needs no null checks;
        /// scalars, SecurityAgents, WiFiFingerprint and CalriLiaHealthReport stay unset until
        /// assigned.
        /// </summary>
        public HealthCheckData(string transactionId, string browserLabel = null, string browserVersion = null, string browserProcessName = null)
        {
            this.TransactionId = transactionId;
            this.BrowserLabel = browserLabel;
            this.BrowserVersion = browserVersion;
            this.BrowserProcessName = browserProcessName;
            this.IndividualHealthCheckDurations = new HealthCheckDurations();
            this.Identifiers = new HealthCheckIdentifiers();
            this.UserConfiguration = new HealthCheckUserConfiguration();
            this.SystemConfiguration = new HealthCheckSystemConfiguration();
            this.DesktopSession = new HealthCheckDesktopSession();
            this.BrowserProcessInfo = new HealthCheckBrowserProcessInfo();
            this.ReportingIdentifiers = new ReportingIdentifiers();
        }

        /// <summary>
        /// Builds a new record under a new transaction id from an earlier one. DeploymentTrackName
        /// is read fresh from DeploymentTrack.Current() rather than copied. Reference-type members
        /// such as the nested records and the Wi-Fi list are assigned, not cloned, so both records
        /// share them. Members not listed here, including IsHealthCheckRetrying,
        /// OSVersionHumanReadable, OSBuildVersion and ComputerKey, keep their default values.
        /// </summary>
        public HealthCheckData(string transactionId, string browserLabel, string browserVersion, string browserProcessName, IHealthCheckData other)
        {
            this.TransactionId = transactionId;
            this.DeviceId = other.DeviceId;
            this.ValnovanClientVersion = other.ValnovanClientVersion;
            this.OperatingSystem = other.OperatingSystem;
            this.OSEdition = other.OSEdition;
            this.OSVersion = other.OSVersion;
            this.IsOperatingSystemUpToDate = other.IsOperatingSystemUpToDate;
            this.DeviceName = other.DeviceName;
            this.IsPasswordSet = other.IsPasswordSet;
            this.IsBiometricEnabled = other.IsBiometricEnabled;
            this.IsEncryptionEnabled = other.IsEncryptionEnabled;
            this.IsFirewallEnabled = other.IsFirewallEnabled;
            SecurityAgents = other.SecurityAgents;
            this.CommunicationScheme = other.CommunicationScheme;
            this.HttpOrigin = other.HttpOrigin;
            this.HealthCheckStartTimestamp = other.HealthCheckStartTimestamp;
            this.HealthCheckEndTimestamp = other.HealthCheckEndTimestamp;
            this.HealthCheckLengthMillis = other.HealthCheckLengthMillis;
            this.DeploymentTrackName = DeploymentTrack.Current();
            // Example: with browserLabel null the old label is kept; any non-null browserLabel,
            // even an empty string, replaces it. The version and process name follow the same
            // rule.
            this.BrowserLabel = browserLabel ?? other.BrowserLabel;
            BrowserVersion = browserVersion ?? other.BrowserVersion;
            BrowserProcessName = browserProcessName ?? other.BrowserProcessName;
            this.IsVirtualMachine = other.IsVirtualMachine;
            this.IndividualHealthCheckDurations = other.IndividualHealthCheckDurations;
            this.DomainName = other.DomainName;
            this.HostName = other.HostName;
            this.NetFrameworkVersion = other.NetFrameworkVersion;
            this.Identifiers = other.Identifiers;
            this.MdmIdentityCollectionErrors = other.MdmIdentityCollectionErrors;
            this.UserConfiguration = other.UserConfiguration;
            this.SystemConfiguration = other.SystemConfiguration;
            this.DistroName = other.DistroName;
            this.WiFiFingerprint = other.WiFiFingerprint;
            this.WiFiFingerprintIncludesBssid = other.WiFiFingerprintIncludesBssid;
            this.WiFiFingerprintAgeSeconds = other.WiFiFingerprintAgeSeconds;
            this.CalriLiaHealthReport = other.CalriLiaHealthReport;
            this.SupportsHardwareSecurity = other.SupportsHardwareSecurity;
            this.DesktopSession = other.DesktopSession;
            this.BrowserProcessInfo = other.BrowserProcessInfo;
            this.IsScreenLockEnabled = other.IsScreenLockEnabled;
            this.SecondsBeforeScreenLock = other.SecondsBeforeScreenLock;
            this.ReportingIdentifiers = other.ReportingIdentifiers;
            this.SupportsAutoRegistration = other.SupportsAutoRegistration;
            this.BluetoothStatus = other.BluetoothStatus;
            this.IsWindowsServer = other.IsWindowsServer;
            this.IsMdmDevice = other.IsMdmDevice;
        }

        /// <summary>
        /// Data constructor used when the health check resulted in an unknown/undefined computer health.
        /// </summary>
        public HealthCheckData(string transactionId, CommunicationScheme communicationScheme, bool isHealthCheckRetrying)
        {
            // Only identity, scheme, retry flag, placeholder device id, empty client version,
            // timestamps, length and track are set; the nested records stay null here, unlike in
            // the plain constructor, and non-nullable booleans stay false.
            this.TransactionId = transactionId;
            this.CommunicationScheme = communicationScheme;
            this.IsHealthCheckRetrying = isHealthCheckRetrying;
            this.DeviceId = "unknown";
            this.ValnovanClientVersion = "";
            // Start and end come from two separate DateTime.Now reads, so end may be a tick later
            // than start, while the length stays 0.
            this.HealthCheckStartTimestamp = DateTime.Now;
            this.HealthCheckEndTimestamp = DateTime.Now;
            this.HealthCheckLengthMillis = 0;
            this.DeploymentTrackName = DeploymentTrack.Current();
        }

        /// <summary>
        /// Constructor used to update a health check with fresh reporting identifiers.
        /// </summary>
        public HealthCheckData(string transactionId, ReportingIdentifiers reportingIdentifiers, IHealthCheckData other) : this(transactionId, null, null, null, other) 
        {
            // Runs after the chained copy, which passes null browser arguments so the browser
            // fields are kept from other; only ReportingIdentifiers is replaced.
            this.ReportingIdentifiers = reportingIdentifiers;
        }

        /// <summary>
        /// Mutates and returns this record rather than a new one. Only IsOperatingSystemUpToDate is
        /// carried forward, and only when this record has no value: this null and old true gives
        /// true, while this false and old true stays false. A null oldData leaves the record
        /// unchanged.
        /// </summary>
        public IHealthCheckData Merge(IHealthCheckData oldData)
        {
            if (oldData != null)
            {
                if (!this.IsOperatingSystemUpToDate.HasValue)
                {
                    this.IsOperatingSystemUpToDate = oldData.IsOperatingSystemUpToDate;
                }
            }

            return this;
        }

        /// <summary>
        /// Retrieve non-identifying health check data, used with the credential provider when non-identifying health is permitted.
        /// </summary>
        /// <returns>String containing filtered data.</returns>
        public string GetNonIdentifyingHealthCheckData()
        {
            // Records built by the plain or unknown-health constructor never set SecurityAgents,
            // so a null list is shown as an empty one.
            return $"Password Check = {this.IsPasswordSet} \r\n" +
                $"Encryption Check = {this.IsEncryptionEnabled} \r\n" +
                $"Firewall Check = {this.IsFirewallEnabled} \r\n" +
                $"Is Virtual Machine = {this.IsVirtualMachine} \r\n" +
                $"Is Windows Server = {this.IsWindowsServer} \r\n" +
                $"Operating System = {this.OperatingSystem}\r\n" +
                $"OS Edition = {OSEdition}\r\n" +
                $"OS Version = {OSVersionHumanReadable}\r\n" +
                $"OS Build Version = {OSBuildVersion}\r\n" +
                $"DHA Security Agents = [\r\n{string.Join("\r\n", (SecurityAgents ?? []).Select(sa => sa.ToString()))}\r\n]\r\n" +
                $"Supports Hardware Security (has valid TPM) = {this.SupportsHardwareSecurity}";
        }
    }

    /// <summary>
    /// Holds a single token string; the plain HealthCheckData constructor gives each record an
    /// empty instance.
    /// </summary>
    [DataContract]
    public class HealthCheckDesktopSession
    {
        [DataMember(Name = "desktop_session_token")]
        public string DesktopSessionToken { get; internal set; }

        public HealthCheckDesktopSession() { }
    }

    /// <summary>
    /// One double per check, kept in milliseconds as the parent's key
    /// individual_health_check_durations_millis states; each is 0 until assigned, and several keys
    /// match those in HealthCheckIdentifiers.
    /// </summary>
    [DataContract]
    public class HealthCheckDurations
    {
        [DataMember(Name = "device_name")]
        public double DeviceName { get; set; }

        [DataMember(Name = "device_id")]
        public double DeviceId { get; set; }

        [DataMember(Name = "cpu_id")]
        public double CpuId { get; set; }

        [DataMember(Name = "os_version")]
        public double OsVersion { get; set; }

        [DataMember(Name = "password")]
        public double Password { get; set; }

        [DataMember(Name = "biometrics")]
        public double Biometrics { get; set; }

        [DataMember(Name = "encryption")]
        public double Encryption { get; set; }

        [DataMember(Name = "firewall")]
        public double Firewall { get; set; }

        [DataMember(Name = "security_agents_total")]
        public double SecurityAgentsTotal { get; set; }

        [DataMember(Name = "lock_screen")]
        public double LockScreen { get; set; }

        [DataMember(Name = "virtual_machine")]
        public double VirtualMachine { get; set; }

        [DataMember(Name = "domain_name")]
        public double DomainName { get; set; }

        [DataMember(Name = "host_name")]
        public double HostName { get; set; }

        [DataMember(Name = "machine_guid")]
        public double MachineGuid { get; set; }

        [DataMember(Name = "domain_sid")]
        public double DomainSid { get; set; }

        [DataMember(Name = "computer_sid")]
        public double ComputerSid { get; set; }

        [DataMember(Name = "intune_id")]
        public double IntuneId { get; set; }

        [DataMember(Name = "amp_guid")]
        public double AmpGuid { get; set; }

        [DataMember(Name = "omadm_device_client_id")]
        public double WorkspaceOneClientId { get; set; }

        [DataMember(Name = "wifi_fingerprint")]
        public double WiFiFingerprint { get; set; }

        [DataMember(Name = "calrilia")]
        public double CalriLia { get; set; }

        [DataMember(Name = "desktop_session")]
        public double DesktopSession { get; set; }

        [DataMember(Name = "signature_validation")]
        public double SignatureValidation { get; set; }

        [DataMember(Name = "supports_hardware_security")]
        public double SupportsHardwareSecurity { get; set; }

        [DataMember(Name = "supports_auto_registration")]
        public double SupportsAutoRegistration { get; set; }

        [DataMember(Name = "ble_status")]
        public double BluetoothStatus { get; set; }

        [DataMember(Name = "is_windows_server")]
        public double IsWindowsServer { get; set; }

        [DataMember(Name = "is_mdm_device")]
        public double IsMdmDevice { get; set; }
    }

    /// <summary>
    /// Identifier strings, each null until assigned; the copying constructor shares one instance
    /// between records.
    /// </summary>
    [DataContract]
    public class HealthCheckIdentifiers
    {
        [DataMember(Name = "cpu_id")]
        public string CpuId { get; internal set; }

        [DataMember(Name = "machine_guid")]
        public string MachineGuid { get; internal set; }

        [DataMember(Name = "domain_sid")]
        public string DomainSid { get; internal set; }

        [DataMember(Name = "computer_sid")]
        public string ComputerSid { get; internal set; }

        [DataMember(Name = "intune_id")]
        public string IntuneId { get; internal set; }

        [DataMember(Name = "amp_guid")]
        public string AmpGuid { get; internal set; }

        [DataMember(Name = "omadm_device_client_id")]
        public string WorkspaceOneClientId { get; internal set; }
    }

    /// <summary>
    /// Resends an unknown-health placeholder for one transaction each time its timer fires,
    /// counting attempts in instance state and turning the timer off once the count reaches
    /// Constants.HealthRetry.MaximumRetries.
    /// </summary>
    public class HealthCheckRetry
    {
        private Uri ServiceUri;
        private string TransactionId;
        private CommunicationScheme CommunicationScheme;
        private int RetryCount = 0;
        private System.Timers.Timer RetryTimer;
        private IDeviceHealthReporter DeviceHealthReporter;
        private static readonly Common.Logging.ILog logger = Common.Logging.LogManager.GetLogger<HealthCheckRetry>();

        public HealthCheckRetry(Uri serviceUri, string transactionId, CommunicationScheme communicationScheme, System.Timers.Timer retryTimer, IDeviceHealthReporter deviceHealthReporter)
        {
            this.ServiceUri = serviceUri;
            this.TransactionId = transactionId;
            this.CommunicationScheme = communicationScheme;
            this.RetryTimer = retryTimer;
            this.DeviceHealthReporter = deviceHealthReporter;
        }

        /// <summary>
        /// Reports first and counts after, so the limit equals the number of reports sent: with a
        /// limit of 3, the third tick sends and then disables the timer, and a limit of 0 or 1
        /// still allows one report. The counter is never reset, so re-enabling the timer gives one
        /// more report before it disables again.
        /// </summary>
        public void elapsedTimerHandler(Object source, EventArgs e)
        {
            // Each attempt is a fresh record with the same transaction id and
            // isHealthCheckRetrying true.
            HealthCheckData unknownHealth = new HealthCheckData(TransactionId, CommunicationScheme, isHealthCheckRetrying: true);
            DeviceHealthReporter.ReportHealthData(ServiceUri, unknownHealth);
            this.RetryCount++;
            if (this.RetryCount >= Constants.HealthRetry.MaximumRetries)
            {
                logger.Debug("Maximum retry count reached, stopping retries.");
                this.RetryTimer.Enabled = false;
            }
        }
    }

    /// <summary>
    /// All flags are nullable and publicly settable, so an unset flag stays distinct from false in
    /// the payload.
    /// </summary>
    [DataContract]
    public class HealthCheckSystemConfiguration
    {
        [DataMember(Name = "automatic_updates_enabled")]
        public bool? AppUpdaterEnabled { get; set; } // Leave this nullable as true/false may have meaning on non-Windows OS

        [DataMember(Name = "updater_disabled_by_admin")]
        public bool? AppUpdaterRemoved { get; set; }        // Leave this nullable as true/false may have meaning on non-Windows OS

        [DataMember(Name = "row_updates_hidden")]
        public bool? RowUpdatesHidden { get; set; }

        [DataMember(Name = "row_password_hidden")]
        public bool? RowPasswordHidden { get; set; }

        [DataMember(Name = "row_encryption_hidden")]
        public bool? RowEncryptionHidden { get; set; }

        [DataMember(Name = "row_firewall_hidden")]
        public bool? RowFirewallHidden { get; set; }
    }

    /// <summary>
    /// Same pattern as the system configuration: nullable flags kept separate from false.
    /// </summary>
    [DataContract]
    public class HealthCheckUserConfiguration
    {
        [DataMember(Name = "auto_launch_enabled")]
        public bool? AutoLaunchEnabled { get; set; } // Leave this nullable as true/false may have meaning on non-Windows OS

        [DataMember(Name = "diagnostic_log_enabled")]
        public bool? DiagnosticLogEnabled { get; set; } // Leave this nullable as true/false may have meaning

        [DataMember(Name = "desktop_sessions_enabled")]
        public bool? DesktopSessionsEnabled { get; set; } // Leave this nullable as true/false may have meaning
    }

    /// <summary>
    /// The HealthCheckData constructor that takes reporting identifiers replaces this whole object
    /// rather than merging its fields; OrgId and UserId are nullable so an unset id is not sent as
    /// 0.
    /// </summary>
    [DataContract]
    public class ReportingIdentifiers
    {
        // "AKey" in Service Layer. 
        [DataMember(Name = "akey")]
        public string AKey { get; set; }

        // "UserKey" in Service Layer. 
        [DataMember(Name = "ukey")]
        public string UKey { get; set; }

        [DataMember(Name = "compkey")]
        public string ComputerKey { get; set; }

        [DataMember(Name = "org_id")]
        public int? OrgId { get; set; }

        [DataMember(Name = "user_id")]
        public int? UserId { get; set; }

        [DataMember(Name = "valnovan_device_id")]
        public string ValnovanDeviceId { get; set; }

        [DataMember(Name = "ztna_device_id")]
        public string ZtnaId { get; set; }
    }

    /// <summary>
    /// Only the label, version, active flag and instance GUID are serialized; display name,
    /// providers, product state and signature status stay local and appear only in ToString.
    /// </summary>
    [DataContract]
    public class SecurityAgent
    {
        [IgnoreDataMember]
        public string DisplayName { get; internal set; }

        [IgnoreDataMember]
        public IEnumerable<WSC_SECURITY_PROVIDER> Provider { get; internal set; }

        [IgnoreDataMember]
        public WSC_SECURITY_PROVIDER_PRODUCT_STATE ProductState { get; internal set; }

        [IgnoreDataMember]
        public WSC_SECURITY_SIGNATURE_STATUS SignatureStatus { get; internal set; }

        [DataMember(Name = "product_label")]
        public string ProductLabel { get; internal set; }

        [DataMember(Name = "version")]
        public string Version { get; internal set; }

        [DataMember(Name = "is_active")]
        public bool IsActive { get; internal set; }

        [DataMember(Name = "instance_guid")]
        public string InstanceGuid { get; internal set; }

        public SecurityAgent(string displayName, IEnumerable<WSC_SECURITY_PROVIDER> providers, WSC_SECURITY_PROVIDER_PRODUCT_STATE productState,
                             WSC_SECURITY_SIGNATURE_STATUS signatureStatus, string version, string instanceGuid,
                             SecurityAgentLabelMapping securityAgentLabelMapping)
        {
            DisplayName = displayName;
            Provider = providers;
            ProductState = productState;
            SignatureStatus = signatureStatus;
            Version = version;
            InstanceGuid = instanceGuid;

            // Falls back to displayName when no mapping is given or its ApiLabel is null.
            ProductLabel = securityAgentLabelMapping?.ApiLabel ?? displayName;
            // Only a product state of exactly On counts as active; every other state gives false.
            IsActive = productState == WSC_SECURITY_PROVIDER_PRODUCT_STATE.On;
        }

        /// <summary>
        /// GetNonIdentifyingHealthCheckData prints one of these per line; Provider must be non-null
        /// because it is enumerated here.
        /// </summary>
        public override string ToString()
        {
            return $"{DisplayName}, " +
                $"Provider: [ {string.Join(",", Provider.Select(p => p.ToString()))} ], " +
                $"Product State: {ProductState}, " +
                $"Signature Status: {SignatureStatus}, " +
                $"Version: {Version}, " +
                $"Instance Guid: {InstanceGuid}";
        }
    }

    [DataContract]
    public class SecureHealthPayload
    {
        [DataMember(Name = "secure_payload")]
        public ValnovanSecurePayload Payload { get; set; }
    }
    /// <summary>
    /// Pairs base64 text with a signatures object of any reference type.
    /// </summary>
    [DataContract]
    public class SecurePayload<TSignatures> where TSignatures : class
    {
        [DataMember(Name = "base64_payload_data")]
        public string PayloadData { get; set; }

        [DataMember(Name = "signatures")]
        public TSignatures Signatures { get; set; }

        public SecurePayload(string payloadData, TSignatures signatures)
        {
            // CheckIsBase64String returns true or throws, so text that is not valid base64 makes
            // the constructor throw (FormatException, or ArgumentNullException for null) and no
            // object is built; otherwise PayloadData holds the text unchanged.
            if (CheckIsBase64String(payloadData))
            {
                PayloadData = payloadData;
            }

            Signatures = signatures;
        }

        private bool CheckIsBase64String(string payloadData)
        {
            // The decoded bytes are discarded; only the exception on bad input matters.
            Convert.FromBase64String(payloadData);

            return true;
        }
    }

    /// <summary>
    /// Holds the latest Wi-Fi fingerprint strings and network list for concurrent readers and
    /// writers. Each collection has its own lock, and getters return array copies taken under that
    /// lock, so callers can enumerate freely while a writer swaps in a new collection.
    /// </summary>
    public class HealthDataCache : IHealthDataCache
    {
        private readonly object wifiFingerprintLock = new object();
        private readonly object wifiNetworksLock = new object();

        /// <summary>
        /// WiFiFingerprint is the raw list of wifi network string data.
        /// Its values are versioned with a prefix, and previous values can remain in the list.  It should 
        /// not be sent to the service, and its values are only useful when transmitting the fingerprint data to another
        /// application on the local system.
        /// </summary>
        private IEnumerable<string> _wifiFingerprint;
        private IEnumerable<IWiFiNetwork> _wifiNetworks;

        /// <summary>
        /// The moment of the most recent update to the cached wifi fingerprint values.
        /// </summary>
        public DateTime? WiFiFingerprintLastUpdated { get; private set; }

        /// <summary>
        /// Determines whether <see cref="WiFiFingerprint"/> includes BSSIDs.
        /// </summary>
        public bool WiFiFingerprintIncludesBssid { get; set; }

        /// <summary>
        /// Setting stores the given sequence as is and stamps WiFiFingerprintLastUpdated with local
        /// time; reading copies it to an array, which also runs a lazy query once per read.
        /// </summary>
        public IEnumerable<string> WiFiFingerprint
        {
            get
            {
                lock (wifiFingerprintLock)
                {
                    return _wifiFingerprint.ToArray();
                }
            }

            set
            {
                lock (wifiFingerprintLock)
                {
                    _wifiFingerprint = value;
                    WiFiFingerprintLastUpdated = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Writes here also stamp WiFiFingerprintLastUpdated, so that time reflects whichever of
        /// the two collections changed last.
        /// </summary>
        public IEnumerable<IWiFiNetwork> WiFiNetworks
        {
            get
            {
                lock (wifiNetworksLock)
                {
                    return _wifiNetworks.ToArray();
                }
            }

            set
            {
                lock (wifiNetworksLock)
                {
                    _wifiNetworks = value;
                    WiFiFingerprintLastUpdated = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Both collections start empty, so the getters return empty arrays before the first write;
        /// a null WiFiFingerprintLastUpdated shows that neither has been written yet.
        /// </summary>
        public HealthDataCache()
        {
            _wifiFingerprint = new string[0];
            _wifiNetworks = new List<IWiFiNetwork>();
            WiFiFingerprintIncludesBssid = false;
            WiFiFingerprintLastUpdated = null;
        }
    }
}
