/*
 * Gathers a device's security posture into a HealthCheckData object and posts it, plain or signed,
 * to a URI the caller supplies. PerformHealthCheck runs each probe in a fixed order through the
 * injected health information service. It records per-probe durations from one shared
 * ElapsedTimeWrapper and collects identity-lookup failures into a single error string instead of
 * stopping. The signing paths first get keys and signatures over RPC, serialize the data to UTF-8
 * JSON, and wrap its Base64 form with the signatures in a SecureHealthPayload. All posting goes
 * through PostHealthPayload, which turns transport errors and non-success statuses into a result
 * whose Success is false.
 */
using Common.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using ObmeLia.Logging;
using ObmeLia.Utilities;
using ObmeLia.Utilities.Services;
using ObmeLia.Web;
using ObmeLia.Communication;

namespace ObmeLia.Health
{
    /// <summary>
    /// Encapsulates device health checks and reporting
    /// </summary>
    public class DeviceHealthReporter : IDeviceHealthReporter
    {
        /// <summary>
        /// A static logger named after this type, shared by every instance. It is also handed to
        /// each CodeTimer and ThresholdTimer, so timing messages are written through the same
        /// logger.
        /// </summary>
        private static ILog logger = LogManager.GetLogger<DeviceHealthReporter>();

        /// <summary>
        /// Source of every probe value in both the full and the abbreviated health checks.
        /// </summary>
        private readonly IHealthInformationService healthInformationService;
        /// <summary>
        /// The only HTTP client used here; PostHealthPayload is its single caller.
        /// </summary>
        private readonly IBaseHTTPClient valnovanRequestService;
        /// <summary>
        /// Produces the JSON string that both signing paths encode to UTF-8, sign and
        /// Base64-encode.
        /// </summary>
        private readonly ISerializeService serializeService;
        /// <summary>
        /// Read for the desktop-sessions-disabled flag and for the user and system configuration
        /// rows copied into the health data.
        /// </summary>
        private readonly IConfigurationService configurationService;
        /// <summary>
        /// Handles all RPC work: computer key lookup, payload signing, registration key generation
        /// and registration cleanup.
        /// </summary>
        private readonly IRpcClientService rpcClientService;
        /// <summary>
        /// The only dependency checked for null before use: when it is null, PerformHealthCheck
        /// skips the Bluetooth probe.
        /// </summary>
        private readonly IBluetoothDataExchangeUtilities bluetoothDataExchangeUtilities;


        /// <summary>
        /// Stores each dependency as given, with no checks. A null service shows up only when a
        /// method first calls it.
        /// </summary>
        public DeviceHealthReporter(IHealthInformationService healthInformationService,
            IBaseHTTPClient valnovanRequestService,
            ISerializeService serializeService,
            IConfigurationService configurationService,
            IRpcClientService rpcClientService,
            IBluetoothDataExchangeUtilities bluetoothDataExchangeUtilities)
        {
            this.healthInformationService = healthInformationService;
            this.valnovanRequestService = valnovanRequestService;
            this.serializeService = serializeService;
            this.configurationService = configurationService;
            this.rpcClientService = rpcClientService;
            this.bluetoothDataExchangeUtilities = bluetoothDataExchangeUtilities;
        }

        /// <summary>
        /// Asynchronously reports health data to DHW for the specified transactionId
        /// </summary>
        /// <param name="data">Health data to report</param>
        public async Task<DeviceHealthReportResult> ReportHealthData(Uri requestUri, IHealthCheckData data)
        {
            // Awaits the shared poster directly, so a network error or a non-2xx status comes back
            // as a result with Success false rather than as an exception.
            return await PostHealthPayload(requestUri, data);
        }

        public async Task<DeviceHealthReportResult> ReportSecureHealthPayload(Uri requestUri, SecureHealthPayload payload)
        {
            // Used by both signing paths. The same non-throwing behaviour applies here, so callers
            // decide what a failed post means by checking Success.
            return await PostHealthPayload(requestUri, payload);
        }

        /// <summary>
        /// Perform an endpoint health check to determine the current device's security stance
        /// </summary>
        /// <param name="transactionId">TransactionId to associate with this health check</param>
        /// <param name="checkForOsUpdates">boolean. check for operating system updates if true /!\ WARNING this is slow /!\</param>
        /// <returns></returns>
        public async Task<IHealthCheckData> PerformHealthCheck(string transactionId = "", bool checkForOsUpdates = false, 
            CommunicationScheme communicationScheme = null, string httpOrigin = null, string browserFilename = null, string browserProcessOwner = null, string desktopSessionKey = null, bool regenDesktopSession = false)
        {
            // A null or empty transactionId is replaced by a new random GUID string, so the
            // returned data always has an identifier. For example, calling with no arguments
            // yields a fresh id.
            if (string.IsNullOrEmpty(transactionId))
            {
                logger.Debug("transactionId was not supplied to PerformHealthCheck, generating random UUID");
                transactionId = Guid.NewGuid().ToString();
            }

            // Create a timer to track how long the health check takes on the machine
            Stopwatch healthCheckTimer = Stopwatch.StartNew();

            logger.Debug("performing health check...");
            // The start timestamp is local time from DateTime.Now, like the end timestamp set
            // after the try. Both are written even when a probe throws. CommunicationScheme and
            // HttpOrigin are stored exactly as passed, null included.
            HealthCheckData data = new HealthCheckData(transactionId)
            {
                HealthCheckStartTimestamp = DateTime.Now,
                CommunicationScheme = communicationScheme,
                HttpOrigin = httpOrigin
            };

            // Probes without a try/catch of their own, such as device id, OS version, password,
            // firewall, desktop session or configuration, end the whole sequence if they throw.
            // This outer catch logs the failure with the transaction id, and the partly filled
            // data is still timed and returned.
            try
            {

                using (CodeTimer healthCheckCodeTimer = new CodeTimer(logger, "Perform Health Check"))
                {
                    // One ElapsedTimeWrapper is handed to every ThresholdTimer below and read
                    // through timeElapsed.Millis after each using block closes. Each read sits
                    // right after its own block, before the next timer gets the wrapper, which
                    // ties each duration to the right probe.
                    ElapsedTimeWrapper timeElapsed = new ElapsedTimeWrapper();

                    // collect device id information
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Device Id", timeElapsed))
                    {
                        logger.Debug("retrieving unique system id");
                        data.DeviceId = healthInformationService.GetUniqueSystemId();
                        // Copy legacy device_id to new cpu_id field
                        data.Identifiers.CpuId = data.DeviceId;
                    }

                    // copy verbose elapsed time into health check object for utilization with the web api (copy for properties below as well)
                    data.IndividualHealthCheckDurations.DeviceId = timeElapsed.Millis;
                    // Also updated new cpu_id field
                    data.IndividualHealthCheckDurations.CpuId = data.IndividualHealthCheckDurations.DeviceId;

                    // collect dhap version information
                    logger.Debug("retrieving application version");
                    // Read outside any ThresholdTimer, so the application version has no duration
                    // field of its own.
                    data.ValnovanClientVersion = healthInformationService.GetApplicationVersion();

                    // hold a list of errors that were encountered during data collection
                    List<string> errors = new List<string>();

                    // collect operating system information
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "OS version", timeElapsed))
                    {
                        logger.Debug("retrieving operating system identifier");
                        data.OperatingSystem = healthInformationService.GetOperatingSystem();
                        data.OSEdition = healthInformationService.GetOperatingSystemEdition();

                        logger.Debug("retrieving operating system version");
                        // One version object supplies both the API form and the human-readable
                        // form, so the two strings always come from the same lookup.
                        IWindowsVersion winVersion = healthInformationService.GetOperatingSystemVersion();
                        data.OSVersion = winVersion.API();
                        data.OSVersionHumanReadable = winVersion.HumanReadable();
                        data.OSBuildVersion = healthInformationService.GetOperatingSystemBuildVersion();

                        // Check for Linux distribution name
                        data.DistroName = healthInformationService.GetDistroName();
                    }
                    // This one duration covers the OS name, edition, version, build and distro
                    // lookups together, since they all share one timer block.
                    data.IndividualHealthCheckDurations.OsVersion = timeElapsed.Millis;

                    // collect operating system updates
                    if (checkForOsUpdates)
                    {
                        // Runs only when the caller opts in. Its elapsed time is not copied into
                        // IndividualHealthCheckDurations. When the probe is skipped,
                        // IsOperatingSystemUpToDate keeps the value HealthCheckData started with.
                        using (ThresholdTimer timer = new ThresholdTimer(logger, "Operating system updates", timeElapsed, 5000))
                        {
                            logger.Debug("retrieving operating system updates");
                            data.IsOperatingSystemUpToDate = await healthInformationService.IsOperatingSystemUpToDate();
                        }
                    }
                    else
                    {
                        logger.Debug("Skipped operating system updates check");
                    }

                    // collect device name
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Device name", timeElapsed))
                    {
                        logger.Debug("retrieving device name");
                        // DeviceName is later passed to GetComputerSid, so this step has to stay
                        // ahead of the computer SID lookup.
                        data.DeviceName = healthInformationService.GetDeviceName();
                    }
                    data.IndividualHealthCheckDurations.DeviceName = timeElapsed.Millis;

                    // collect device password information
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Password status", timeElapsed))
                    {
                        logger.Debug("checking to see if there's a password set");
                        // browserProcessOwner is forwarded as given, null included.
                        // PerformAbbreviatedHealthCheck always passes null here, and the WiFi
                        // fingerprint lookup below also receives this owner.
                        data.IsPasswordSet = healthInformationService.IsPasswordSet(browserProcessOwner);
                    }
                    data.IndividualHealthCheckDurations.Password = timeElapsed.Millis;

                    // collect biometric information
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Biometrics status", timeElapsed))
                    {
                        logger.Debug("retrieving biometrics status");
                        // Biometrics, operating system updates, CalriLia and Bluetooth are the
                        // only awaited probes. Every other step calls the service synchronously.
                        data.IsBiometricEnabled = await healthInformationService.IsBiometricEnabled();
                    }
                    data.IndividualHealthCheckDurations.Biometrics = timeElapsed.Millis;

                    // determine if the encryption is enabled for the machine
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Encryption status", timeElapsed))
                    {
                        logger.Debug("retrieving encryption status");
                        data.IsEncryptionEnabled = healthInformationService.IsEncryptionEnabled();
                    }
                    data.IndividualHealthCheckDurations.Encryption = timeElapsed.Millis;


                    // collect firewall information
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Firewall status", timeElapsed))
                    {
                        logger.Debug("retrieving firewall status");
                        data.IsFirewallEnabled = healthInformationService.IsFirewallEnabled();
                    }
                    data.IndividualHealthCheckDurations.Firewall = timeElapsed.Millis;


                    // collect security agents information
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Security Agents", timeElapsed))
                    {
                        logger.Debug("checking for security agents");
                        data.SecurityAgents = healthInformationService.GetSecurityAgents();
                    }
                    data.IndividualHealthCheckDurations.SecurityAgentsTotal = timeElapsed.Millis;


                    // check for screenlock
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Lock Screen status", timeElapsed))
                    {
                        logger.Debug("retrieving lock screen status");
                        data.IsScreenLockEnabled = healthInformationService.IsScreenLockEnabled();

                        // The lock delay is asked for only when a lock screen is enabled.
                        // Otherwise SecondsBeforeScreenLock is left as it was.
                        if (data.IsScreenLockEnabled)
                            data.SecondsBeforeScreenLock = healthInformationService.SecondsBeforeScreenLock();
                    }
                    data.IndividualHealthCheckDurations.LockScreen = timeElapsed.Millis;


                    // check if running in a virtual machine
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Virtual machine check", timeElapsed))
                    {
                        logger.Debug("checking if virtual machine");
                        data.IsVirtualMachine = healthInformationService.IsVirtualMachine();
                    }
                    data.IndividualHealthCheckDurations.VirtualMachine = timeElapsed.Millis;

                    // check if CalriLia is enabled
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "CalriLia check", timeElapsed))
                    {
                        logger.Debug("checking if CalriLia is enabled");
                        // Stored exactly as returned. CalriLiaHealthReport shows how a null status
                        // becomes a disabled report with an empty scope list.
                        data.CalriLiaHealthReport = await healthInformationService.GetCalriLiaHealthReport();
                    }
                    data.IndividualHealthCheckDurations.CalriLia = timeElapsed.Millis;

                    // retrieve company directory information if machine is joined to a domain
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Domain name retrieval", timeElapsed))
                    {
                        // From here on, most lookups catch their own exceptions, so one failure
                        // does not stop the rest. Many also add a "field: message" entry to
                        // errors, e.g. "domain_name: " followed by the exception text.
                        try
                        {
                            logger.Debug("Retrieving domain name");
                            // DomainName is an input to GetDomainSid below. If this lookup throws,
                            // the SID step receives whatever value DomainName still holds.
                            data.DomainName = healthInformationService.GetDomainDnsName();
                        } catch (Exception ex)
                        {
                            errors.Add("domain_name: " + ex.Message);
                            logger.Error("Failed to retrieve domain name", ex);
                        }
                    }
                    data.IndividualHealthCheckDurations.DomainName = timeElapsed.Millis;

                    // retrieve host name (FQDN or workgroup name)
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Host name retrieval", timeElapsed))
                    {
                        try
                        {
                            logger.Debug("Retrieving host name");
                            // HostName is the second input to GetDomainSid, so this step also has
                            // to run before the domain SID lookup.
                            data.HostName = healthInformationService.GetHostName();
                        }
                        catch (Exception ex)
                        {
                            errors.Add("host_name: " + ex.Message);
                            logger.Error("Failed to retrieve host name.", ex);
                        }
                    }
                    data.IndividualHealthCheckDurations.HostName = timeElapsed.Millis;

                    // retrieve net framework version
                    using (ThresholdTimer timer = new ThresholdTimer(logger, ".NET Framework version retrieval", timeElapsed))
                    {
                        try
                        {
                            logger.Debug("Retrieving .NET Framework version");
                            // A failure here is only logged. It adds nothing to errors, and this
                            // step has no duration field.
                            data.NetFrameworkVersion = healthInformationService.GetNetFrameworkVersion();
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Failed to retrieve .NET Framework version", ex);
                        }
                    }

                    // retrieve machine guid
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Machine guid retrieval", timeElapsed))
                    {
                        try
                        {
                            logger.Debug("Retrieving machine guid");
                            data.Identifiers.MachineGuid = healthInformationService.GetMachineGuid();
                        }
                        catch (Exception ex)
                        {
                            errors.Add("machine_guid: " + ex.Message);
                            logger.Error("Failed to retrieve machine guid.", ex);
                        }
                    }
                    data.IndividualHealthCheckDurations.MachineGuid = timeElapsed.Millis;

                    // retrieve domain sid
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Domain sid retrieval", timeElapsed))
                    {
                        try
                        {
                            logger.Debug("Retrieving domain sid");
                            // Depends on the DomainName and HostName gathered above. The three
                            // steps therefore need to stay in this order.
                            data.Identifiers.DomainSid = healthInformationService.GetDomainSid(data.DomainName, data.HostName);
                        }
                        catch (Exception ex)
                        {
                            errors.Add("domain_sid: " + ex.Message);
                            logger.Error("Failed to retrieve domain sid.", ex);
                        }
                    }
                    data.IndividualHealthCheckDurations.DomainSid = timeElapsed.Millis;

                    // retrieve computer sid
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Computer sid retrieval", timeElapsed))
                    {
                        try
                        {
                            logger.Debug("Retrieving computer sid");
                            data.Identifiers.ComputerSid = healthInformationService.GetComputerSid(data.DeviceName);
                        }
                        catch (Exception ex)
                        {
                            errors.Add("computer_sid: " + ex.Message);
                            logger.Error("Failed to retrieve computer sid.", ex);
                        }
                    }
                    data.IndividualHealthCheckDurations.ComputerSid = timeElapsed.Millis;

                    // retrieve information if device is mdm
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Is MDM device check", timeElapsed))
                    {
                        try
                        {
                            logger.Debug("Checking if MDM device");
                            // A failure is only logged. IsMdmDevice then keeps its earlier value,
                            // and that value decides whether the next step asks the service for
                            // the MDM id.
                            data.IsMdmDevice = healthInformationService.IsMdmDevice();
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Failed to retrieve whether machine is a MDM.", ex);
                        }
                    }
                    data.IndividualHealthCheckDurations.IsMdmDevice = timeElapsed.Millis;

                    // retrieve intune id if device is mdm
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Intune id retrieval", timeElapsed))
                    {
                        try
                        {
                            // Skipped unless IsMdmDevice is true. A skipped lookup still records a
                            // duration and adds no error.
                            if (data.IsMdmDevice)
                            {
                                logger.Debug("Retrieving intune id");
                                data.Identifiers.IntuneId = healthInformationService.GetIntuneId();
                            }
                        }
                        catch (Exception ex)
                        {
                            errors.Add("intune_id: " + ex.Message);
                            logger.Error("Failed to retrieve intune id.", ex);
                        }
                    }

                    data.IndividualHealthCheckDurations.IntuneId = timeElapsed.Millis;

                    // retrieve amp guid
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Amp guid retrieval", timeElapsed))
                    {
                        try
                        {
                            logger.Debug("Retrieving amp guid");
                            data.Identifiers.AmpGuid = healthInformationService.GetAmpGuid();
                        }
                        catch (Exception ex)
                        {
                            errors.Add("amp_guid: " + ex.Message);
                            logger.Error("Failed to retrieve amp guid.", ex);
                        }
                    }
                    data.IndividualHealthCheckDurations.AmpGuid = timeElapsed.Millis;

                    // retrieve workspace one client id
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Workspace One client id retrieval", timeElapsed))
                    {
                        try
                        {
                            logger.Debug("Retrieving workspace one client id");
                            data.Identifiers.WorkspaceOneClientId = healthInformationService.GetWorkspaceOneClientId();
                        }
                        catch (Exception ex)
                        {
                            // The error tag here, omadm_device_client_id, differs from the
                            // property name. This tag is what appears in
                            // MdmIdentityCollectionErrors.
                            errors.Add("omadm_device_client_id: " + ex.Message);
                            logger.Error("Failed to retrieve workspace one client id.", ex);
                        }
                    }
                    data.IndividualHealthCheckDurations.WorkspaceOneClientId = timeElapsed.Millis;

                    // retrieve the cached WiFi fingerprint
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Get WiFi Fingerprint from cache", timeElapsed))
                    {
                        try
                        {
                            logger.Debug("Retrieving WiFi Fingerprint from cache");
                            
                            // The fingerprint and its includes-BSSID flag are always requested.
                            // The age is read only when a fingerprint came back, so a null
                            // fingerprint leaves WiFiFingerprintAgeSeconds unset. Failures are
                            // logged but not added to errors.
                            data.WiFiFingerprint = healthInformationService.GetWiFiFingerprint(browserProcessOwner);
                            data.WiFiFingerprintIncludesBssid = healthInformationService.GetWiFiFingerprintIncludesBssid();
                            if (data.WiFiFingerprint != null)
                                data.WiFiFingerprintAgeSeconds = healthInformationService.GetWiFiFingerprintAgeSeconds();
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Failed to retrieve WiFi Fingerprint from cache", ex);
                        }
                    }
                    data.IndividualHealthCheckDurations.WiFiFingerprint = timeElapsed.Millis;


                    // retrieve desktop session token from cache if client is providing desktop session key
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Desktop session", timeElapsed))
                    {
                        // The flag is nullable, and only an explicit true counts as disabled. For
                        // example, a non-empty key with the flag null or false goes on to
                        // GetDesktopSessionToken, with regenDesktopSession passed through
                        // unchanged.
                        bool? isDesktopSessionsDisabled = configurationService.IsDesktopSessionsDisabled();

                        if (string.IsNullOrEmpty(desktopSessionKey))
                        {
                            logger.Debug("no desktop session key provided; skipping desktop session token retrieval");
                        }
                        else if (isDesktopSessionsDisabled == true)
                        {
                            logger.Debug("desktop session key provided; skipping because desktop sessions are disabled");
                        }
                        else
                        {
                            // Only the redacted form of the key reaches the log. The full key goes
                            // solely to GetDesktopSessionToken.
                            logger.Debug($"retrieving desktop session token. desktopSessionKey = {LoggingUtilities.Redact(desktopSessionKey)}, regenDesktopSession = {regenDesktopSession}");
                            data.DesktopSession.DesktopSessionToken = healthInformationService.GetDesktopSessionToken(desktopSessionKey, regenDesktopSession);
                        }
                    }
                    data.IndividualHealthCheckDurations.DesktopSession = timeElapsed.Millis;

                    // perform aplication signature verification when client is desktop-session aware
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Application signature verification", timeElapsed))
                    {
                        // Needs both a desktop session key and a browser filename. Unlike the
                        // token step, it ignores the desktop-sessions-disabled flag, so the
                        // signature is still checked when sessions are disabled.
                        if (string.IsNullOrEmpty(desktopSessionKey))
                        {
                            logger.Debug("no desktop session key provided; skipping browser signature verification");
                        }
                        else if (string.IsNullOrEmpty(browserFilename))
                        {
                            logger.Debug("no browser filename provided; skipping browser signature verification");
                        }
                        else
                        {
                            logger.Debug("checking browser signature");
                            data.BrowserProcessInfo.Signature = healthInformationService.GetBrowserSignatureInfo(browserFilename);
                        }
                    }
                    data.IndividualHealthCheckDurations.SignatureValidation = timeElapsed.Millis;

                    // check user and system config
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Configuration", timeElapsed))
                    {
                        logger.Debug("checking configuration");
                        // These configuration reads have no try/catch, so an exception here ends
                        // the health check through the outer catch. This block records no duration
                        // field.
                        data.UserConfiguration.AutoLaunchEnabled = configurationService.GetLaunchAtLogin();
                        data.UserConfiguration.DiagnosticLogEnabled = configurationService.GetVerboseLoggingEnabled();
                        // Uses the same != true test as the token step, so a null disabled flag
                        // reports desktop sessions as enabled.
                        data.UserConfiguration.DesktopSessionsEnabled = configurationService.IsDesktopSessionsDisabled() != true;

                        data.SystemConfiguration.RowEncryptionHidden = configurationService.IsEncryptionRowHidden();
                        data.SystemConfiguration.RowFirewallHidden = configurationService.IsFirewallRowHidden();
                        data.SystemConfiguration.RowUpdatesHidden = configurationService.IsUpdatesRowHidden();
                        data.SystemConfiguration.RowPasswordHidden = configurationService.IsPasswordRowHidden();
                        data.SystemConfiguration.AppUpdaterEnabled = configurationService.IsAppUpdaterEnabled();
                        data.SystemConfiguration.AppUpdaterRemoved = configurationService.IsAppUpdaterRemoved();
                    }

                    // save any errors that were captured to the health report:
                    if (errors.Count > 0)
                    {
                        // Joined before the remaining steps, so only the identity lookups above
                        // can contribute. For example, failed domain name and amp guid lookups
                        // give "domain_name: <message> | amp_guid: <message>". No failures give an
                        // empty string rather than null.
                        data.MdmIdentityCollectionErrors = string.Join(" | ", errors);
                    }
                    else
                    {
                        data.MdmIdentityCollectionErrors = string.Empty;
                    }

                    // retrieve whether the device supports hardware security
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Get Supports Hardware Security", timeElapsed))
                    {
                        try
                        {
                            logger.Debug("Checking Device Supports Hardware Security");
                            // A failure is only logged. SupportsHardwareSecurity keeps its earlier
                            // value, and the next step copies that value into
                            // SupportsAutoRegistration.
                            data.SupportsHardwareSecurity = healthInformationService.GetSupportsHardwareSecurity();

                        }
                        catch (Exception ex)
                        {
                            logger.Error("Failed to retrieve supports hardware security", ex);
                        }
                    }
                    data.IndividualHealthCheckDurations.SupportsHardwareSecurity = timeElapsed.Millis;

                    //At present we determine support for
                    //auto registration by checking hardware security
                    //The following timer measures how long it takes to check
                    //support for automatic registration 
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Get Supports Auto Registration", timeElapsed))
                    {
                        //Check support for automatic registration
                        data.SupportsAutoRegistration = data.SupportsHardwareSecurity;
                    }

                    //Capture the duration for checking automatic registration
                    data.IndividualHealthCheckDurations.SupportsAutoRegistration = timeElapsed.Millis;

                    // Check Bluetooth Data Exhcange is enabled
                    if (bluetoothDataExchangeUtilities?.IsBluetoothDataExchangeEnabledByAdmin() == true)
                    {
                        // Runs only when the helper exists and reports the admin setting as on.
                        // With a null helper, the ?. test yields null, which is not true, so both
                        // the probe and its duration are skipped.
                        using (ThresholdTimer timer = new ThresholdTimer(logger, "BluetoothStatus", timeElapsed))
                        {
                            data.BluetoothStatus = await healthInformationService.GetBluetoothStatus();
                        }
                        data.IndividualHealthCheckDurations.BluetoothStatus = timeElapsed.Millis;
                    }

                    // check if running on a windows server
                    using (ThresholdTimer timer = new ThresholdTimer(logger, "Windows Server check", timeElapsed))
                    {
                        logger.Debug("checking if Windows Server");
                        try
                        {
                            // A failure is only logged and leaves IsWindowsServer at its earlier
                            // value. Nothing is added to errors, since they were already joined
                            // above.
                            data.IsWindowsServer = healthInformationService.IsWindowsServer();
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Failed to retrieve whether OS is Windows Server", ex);
                        }
                    }
                    data.IndividualHealthCheckDurations.IsWindowsServer = timeElapsed.Millis;
                }

                // Reached only when the whole timed block finishes without an unhandled exception.
                logger.Debug("destructed timer. returning health check data");
            }
            catch (Exception ex)
            {
                logger.Error("Failed to perform health check for transaction id " + transactionId, ex);
            }

            // Stopped after the try/catch, so the total includes time spent before any failure.
            // HealthCheckLengthMillis therefore covers the whole method from before the data
            // object was built, not just the timed probes.
            healthCheckTimer.Stop();

            data.HealthCheckLengthMillis = healthCheckTimer.ElapsedMilliseconds;
            data.HealthCheckEndTimestamp = DateTime.Now;

            // Returned whether or not the outer catch ran, so a failed sequence yields partly
            // filled data rather than an exception.
            return data;
        }

        /// <summary>
        /// Builds a lighter snapshot with a new random transaction id. It has no per-probe timing,
        /// no identity lookups and no try/catch, so any exception from the service reaches the
        /// caller. The password check gets a null process owner.
        /// </summary>
        public IHealthCheckData PerformAbbreviatedHealthCheck()
        {
            HealthCheckData data = new HealthCheckData(Guid.NewGuid().ToString())
            {
                IsPasswordSet = healthInformationService.IsPasswordSet(null),
                IsEncryptionEnabled = healthInformationService.IsEncryptionEnabled(),
                IsFirewallEnabled = healthInformationService.IsFirewallEnabled(),
                SecurityAgents = healthInformationService.GetSecurityAgents(),
                IsVirtualMachine = healthInformationService.IsVirtualMachine(),
                IsWindowsServer = healthInformationService.IsWindowsServer(),
                OperatingSystem = healthInformationService.GetOperatingSystem(),
                OSEdition = healthInformationService.GetOperatingSystemEdition()
            };
            // Uses the same version calls as the full check, so the OS fields match between the
            // two forms.
            IWindowsVersion winVersion = healthInformationService.GetOperatingSystemVersion();
            data.OSVersion = winVersion.API();
            data.OSVersionHumanReadable = winVersion.HumanReadable();
            data.OSBuildVersion = healthInformationService.GetOperatingSystemBuildVersion();
            data.SupportsHardwareSecurity = healthInformationService.GetSupportsHardwareSecurity();
            return data;
        }

        /// <summary>
        /// Changes the caller's HealthCheckData by setting ComputerKey, then serializes, signs and
        /// posts it. After a non-success post or any exception the key is cleared again, so a
        /// failed call leaves the object without a computer key.
        /// </summary>
        public async Task<DeviceHealthReportResult> SignAndReportHealthData(Uri requestUri, HealthCheckData unsignedHealthData, string akey, string ukey)
        {
            // Both keys have to be non-empty. Otherwise an ArgumentException is thrown before any
            // RPC call and the data object is untouched.
            if (string.IsNullOrEmpty(akey) || string.IsNullOrEmpty(ukey))
            {
                throw new ArgumentException();
            }

            try 
            { 
                logger.Info("signing health data");

                logger.Debug("retrieving compkey");
                // Set before serialization, so the computer key is part of the JSON that gets
                // signed and sent.
                unsignedHealthData.ComputerKey = await rpcClientService.GetComputerKey(akey);

                string json = serializeService.WriteObjectToString(unsignedHealthData);
                byte[] jsonData = System.Text.Encoding.UTF8.GetBytes(json);
                // The signature is computed over the raw UTF-8 bytes while the payload carries
                // their Base64 text, so decoding the Base64 gives exactly the bytes that were
                // signed.
                string healthJsonBase64 = Convert.ToBase64String(jsonData);
                ValnovanSecurePayloadSignatures payloadSignature = await rpcClientService.SignPayload(akey, ukey, jsonData);
                SecureHealthPayload securePayload = new SecureHealthPayload()
                {
                    Payload = new ValnovanSecurePayload(healthJsonBase64, payloadSignature)
                };

                // get signature for data and send report
                logger.Debug("sending signed health payload");
                // PostHealthPayload does not throw on HTTP failure, so a rejected post is handled
                // by the Success check. The catch below mostly sees RPC or serialization errors.
                DeviceHealthReportResult postHealthPayloadResult = await ReportSecureHealthPayload(requestUri, securePayload);
                if (!postHealthPayloadResult.Success)
                {
                    // A failed post clears the compkey too, as the catch below does for errors.
                    unsignedHealthData.ComputerKey = null;
                }
                return postHealthPayloadResult;
            }
            catch (Exception ex)
            {
                // we need to clear our compkey in the event that we encountered an error so that we do not inadvertently
                // overwrite the correct compkey next time systray attempts to retrieve the health check data (handle 
                // first bad post failure after successful registration)
                logger.Error("Failed to sign health payload", ex);
                logger.Debug("Clearing out compkey");
                // The key is cleared before the rethrow, so the caller's object is already reset
                // when the exception reaches it.
                unsignedHealthData.ComputerKey = null;

                // Rethrow exception
                throw;
            }
        } 

        /// <summary>
        /// Registers and signs/reports health data to Endpoint Health
        /// </summary>
        /// <param name="requestUri">the Endpoint Health registration endpoint</param>
        /// <param name="unsignedHealthData">the unsigned health data</param>
        /// <param name="ukey">the activation ukey</param>
        /// <param name="akey">the activation akey</param>
        /// <param name="compkey">the activation compkey</param>
        /// <param name="isComputerPublicKeyMissing">a boolean that indicates whether computer public key is missing</param>
        /// <returns>a DeviceHealthReportResult object indicating, among other things, success or failure</returns>
        public async Task<DeviceHealthReportResult> RegisterAndReportHealthData(Uri requestUri, HealthCheckData unsignedHealthData, string akey, string ukey, string compkey, bool isComputerPublicKeyMissing)
        {
            // always assume we have not started registration until we have negotiated some keys
            bool startedRegistration = false;    

            // The flag above becomes true only after Register returns. A failure inside Register
            // therefore triggers no cleanup, while any later failure in serialization, signing or
            // posting does.
            try
            {
                // generate new keypair
                logger.Debug("making request to generate new key pair");
                (string computerUserPublicKey, string computerPublicKey) = await rpcClientService.Register(akey, ukey, compkey, isComputerPublicKeyMissing);

                // if we have got this far, we have started the registration process with the current device and may need to clean it up should an error occur
                startedRegistration  = true;            

                // create registration payload and sign it
                RegistrationData registrationData = new RegistrationData(unsignedHealthData.TransactionId.ToString(), computerUserPublicKey, computerPublicKey, compkey, ukey, unsignedHealthData);
                // The RegistrationData wraps the health data together with the new public keys,
                // compkey and ukey. That whole object is what gets serialized and signed.
                string json = serializeService.WriteObjectToString(registrationData);
                byte[] jsonData = System.Text.Encoding.UTF8.GetBytes(json);
                // As in SignAndReportHealthData, the Base64 text carries the same bytes that
                // SignPayload signs.
                string unsignedPayloadBase64 = Convert.ToBase64String(jsonData);
                logger.Debug("making request to sign registration payload");
                ValnovanSecurePayloadSignatures signatures = await rpcClientService.SignPayload(akey, ukey, jsonData);

                SecureHealthPayload securePayload = new SecureHealthPayload()
                {
                    Payload = new ValnovanSecurePayload(unsignedPayloadBase64, signatures)
                };

                // send a registration report
                logger.Debug("sending registration payload to " + requestUri.AbsoluteUri);
                DeviceHealthReportResult postHealthPayloadRes = await ReportSecureHealthPayload(requestUri, securePayload);
                if (!postHealthPayloadRes.Success)
                {
                    // A non-success post is turned into an exception, so it goes through the same
                    // catch and key cleanup as RPC failures.
                    throw new HttpRequestException();
                }

                return postHealthPayloadRes;
            }
            catch (Exception ex)
            {
                // Both keys are passed through LoggingUtilities.Redact before they reach the log.
                logger.Error("Error while attempting to register " + LoggingUtilities.Redact(akey) + ":" + LoggingUtilities.Redact(ukey), ex);

                // attempt to cleanup the process if we started the registration process
                if (startedRegistration)
                {
                    logger.Info("Cleaning up generated keys");
                    // Cleanup failures are absorbed by the helper, which returns false, so this
                    // block still reaches the return below when cleanup fails.
                    var result = await CleanupRegistrationData(rpcClientService, akey, ukey);
                    logger.Debug($"Registration data cleanup result for {LoggingUtilities.Redact(akey)}:{LoggingUtilities.Redact(ukey)} is {result}");
                }

                // Every failure path ends here with a synthesized 403 response whatever the real
                // cause was. The method does not throw, and callers see Success false.
                return new DeviceHealthReportResult(new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden));
            }
        }

        /// <summary>
        /// Helper method to post health report payload to Endpoint Health
        /// </summary>
        /// <param name="requestUri">the URL to make the HTTP request</param>
        /// <param name="payload">the payload to post</param>
        /// <returns>a DeviceHealthReportResult object indicating whether the operation was successful</returns>
        private async Task<DeviceHealthReportResult> PostHealthPayload<T>(Uri requestUri, T payload)
        {
            // Stays null if PostJson throws. The result's Success then reads false through the
            // null-conditional check.
            HttpResponseMessage response = null;

            try
            {
                logger.Debug($"sending health report data to {requestUri}");
                response = await valnovanRequestService.PostJson(requestUri, payload);
                // Formats the numeric status and reason phrase, e.g. "Got response: 404 'Not
                // Found'".
                string responseDescription = $"Got response: {(int)response.StatusCode} '{response.ReasonPhrase}'";
                if (response.IsSuccessStatusCode)
                {
                    logger.Debug(responseDescription);
                }
                else
                {
                    logger.Error(responseDescription);
                    // The body is read only for non-success responses, and only so it can be
                    // logged. If reading it throws, the catch below logs that and the non-success
                    // response is still returned.
                    string content = await response.Content.ReadAsStringAsync();
                    logger.Error("Content: " + content);
                    // Leave it to the caller to retry (or not), and continue to call DeviceInventory
                }
            }
            catch (Exception ex)
            {
                logger.Error("error posting json to endpointhealth serv", ex);
                // Leave it to the caller to retry (or not), and continue to call DeviceInventory
            }

            // Always returns a result, never throws. It wraps the response as received, or null,
            // so Success follows IsSuccessStatusCode.
            return new DeviceHealthReportResult(response);
        }

        /// <summary>
        /// Helper method to wrap rpcClientService.CleanupRegistrationData and return true or false indicating success.
        /// </summary>
        /// <param name="akey">the activation akey</param>
        /// <param name="ukey">the user's ukey</param> 
        /// <returns>a boolean indicating whether a cleanup call was successfully made</returns>
        private async Task<bool> CleanupRegistrationData(IRpcClientService rpcClientService, string akey, string ukey)
        {
            try
            {
                // Passes the RPC result through. Any exception becomes false after logging, so the
                // caller never has to handle an exception from cleanup.
                return await rpcClientService.CleanupRegistrationData(akey, ukey);
            }
            catch (Exception ex)
            {
                logger.Error("Error while attempting to cleanup registration data for " + LoggingUtilities.Redact(akey) + ":" + LoggingUtilities.Redact(ukey), ex);
                return false;
            }
        }
    }
}
