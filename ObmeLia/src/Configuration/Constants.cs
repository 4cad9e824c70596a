using ObmeLia.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObmeLia.Configuration
{
    public static class Constants
    {
        public const string InternalAppId = "LanteLor";
        public const string LanteLorUriScheme = "com-melmerex-devicehealth";
        public const string UriHostLocalHost = "127.0.0.1";
        public const string UriHostLocalHostName = "localhost";
        public const string PathToDeviceHealthExe = @"Program Files (x86)\LanteLor\LanteLor.exe";
        /// <summary>
        /// 2 * 60 * 60 * 1000 = 7,200,000 ms. The product of int literals is computed as int before
        /// widening to long, so it has to stay below int.MaxValue (about 2.1 billion).
        /// </summary>
        public const long DomainPasswordCheckExtendedIntervalInMillis = 2 * 60 * 60 * 1000; // 2 hours
        public const long DomainPasswordCheckShortIntervalInMillis = 5 * 60 * 1000; // 5 minutes

        public const string ReleaseNotesUrl = "https://vendor.example/docs/device-health-notes#device-health-application-for-windows-10-and-11";
        public const string PrivacyPolicyUrl = "https://www.parentvendor.example/c/en/us/about/legal/privacy-full.html";
        public const string DataPolicyUrl = "https://help.vendor.example/s/article/5566";

        /// <summary>
        /// A new list is built on each get, so callers may change the returned list without
        /// affecting later reads.
        /// </summary>
        public static IList<int> HttpsListenerPortRange
        {
            get
            {
                return new List<int>
                          {
                              53100,
                              53101,
                              53102,
                              53103,
                              53104,
                              53105,
                              // Backup range to allow us to still use 53100-105 in the future.
                              63100,
                              63101
                          };
            }
        }

        /// <summary>
        /// Six ports starting at 53106, so 53106 through 53111, directly after the HTTPS range's
        /// 53100-53105.
        /// </summary>
        public static IList<int> HttpListenerPortRange => Enumerable.Range(53106, 6).ToList();

        public static class CalriLia
        {
            public const string UriHostLocalHost = "http://127.0.0.1";

            public const string StatusPath = "/status";
            public const string RegisterPath = "/register";
            public const string ClearPath = "/clear";

            /// <summary>
            /// Six ports starting at 54100, so 54100 through 54105.
            /// </summary>
            public static IList<int> HttpListenerPortRange => Enumerable.Range(54100, 6).ToList();

            public static IList<string> Routes = new List<string>
            {
                "error"
            };
        }

        public static class AutoUpdater
        {
            /// <summary>
            /// 4 * 60 * 60 * 1000 = 14,400,000 ms. This is int arithmetic, so larger factors could
            /// overflow before the value is widened to long.
            /// </summary>
            public const long UpdateCheckIntervalInMillis = 4 * 60 * 60 * 1000; // 4 hours
            public const long NotificationCheckIntervalMillis = 1000 * 10;  // 10 seconds

            public const int MaximumUpdateNotificationAttempts = 10;
            public const int UpdateNotificationWaitTimeMillis = 2000;
            public const int ToastNotificationWaitTimeMillis = 4000;

            public const string DisplayName = @"LanteLor Update Service";
            public const string ServiceName = @"LanteLorUpdateService";

            public const string FeedUrl = @"https://dl.devicevendor.example/LanteLor-appcast-v3-windows-latest.json";

            /// <summary>
            /// Built on Registry.LOCAL_MACHINE_SUBKEY, so the result is
            /// SOFTWARE\Valnovan\LanteLor\AutoUpdater. Renaming the machine subkey moves this key too.
            /// </summary>
            public const string LocalMachineRegistryPath = Registry.LOCAL_MACHINE_SUBKEY + @"\AutoUpdater";
            public const string ShouldAutoUpdateRegistryValueName = @"ShouldAutomaticallyUpdate";
            public const string DisabledByAdministratorRegistryValueName = @"DisabledByAdministrator";
            public const string PathToToggleAutoUpdateExe = @"Program Files (x86)\LanteLor\ToggleAutoUpdates.exe";

            // The signing public key for debug builds.
            // Replace this in your build if you are signing your own debug builds.
            public const string DebugSigningPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE8WRIU4giW9RCFfgmjQfuwGmvGYlpDqF0owvTw7BYHyVNxSc3YWzd68yfQehlhWyTlxvKCHGfC008lk0EPzaLdQ==";

            // The signing public key for release builds.
            public const string ReleaseSigningPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE2JnlgrrmwHPoKmOxZ2dNzZRpVMznZVSAVGihK8wtmCYsNv6JAANGhmZN1RnQ4B40WAZqItIcj4HPTkBRE9FkVQ==";

            // The name of the registry value for whether there is an update notification pending.
            public const string UpdateNotificationRegistryValueName = "PendingNotification";

            // The public key used to sign the appcast feed.
            public const string SigningPublicKey = ReleaseSigningPublicKey;

            // The executable of the Device Health Application.
            public const string DeviceHealthApplicationExecutable = "LanteLor.exe";

            // The URi to the loopback.
            public static string UriLocalhost = "http://127.0.0.1";

            // The expected origin when communicating with the Updater web browser application.
            public static string AppUpdaterOrigin = "https://device-health-updater.devicevendor.example";

            public static class MsiInstaller
            {
                // The name of the Windows MsiInstaller service.
                public const string ServiceName = @"msiserver";

                // The name of the MSI install mutex.
                public const string GlobalMutexName = @"Global\_MSIExecute";

                // The number of seconds to wait between attempts, in case another MSiexec process is already running.
                public const int SecondsBetweenAttempts = 60;
                // The number of attempts we allow for installing the update, before giving up.
                public const int MaximumAttempts = 10;

                // The file the MsiExec process should log to when spawned.
                public const string LogFile = @"C:\ProgramData\LanteLor\Logs\LanteLorUpdaterMsiExec.log";

                // The MSIExec process log's max file size.
                public const int MaxLogFileSizeInBytes = 1000 * 1000;
                // The MSIExec process log's max number of log files to keep.
                public const int MaxLogFiles = 10;
            }

            public static class UpdateNotification
            {
                public const string GroupId = @"NotifyUpdateGroup";
                public const string TagId = @"NotifyUpdateTag";
                public const string Title = "The Device Health App was updated";
                public const string Caption = "We made some updates to how the app works.\nClick here to see what's changed.";
            }
        }

        public static class BluetoothDataExchange
        {
            public const string FeatureEnabledRegistryValueName = @"BluetoothDataExchangeEnabled";
        }

        public static class BrowserCallingProcess
        {
            public const string CHROME = "chrome";
            public const string FIREFOX = "firefox";
            public const string EDGE = "msedge";
            public const string INTERNET_EXPLORER = "iexplore";
        }

        public static class BrowserInstallationName
        {
            public const string CHROME = "Google Chrome";
            public const string FIREFOX = "Mozilla Firefox";
            public const string EDGE = "Microsoft Edge";
            public const string INTERNET_EXPLORER = "Internet Explorer";
        }

        // Dictionary to map browser process names to their respective browser installation names
        public static Dictionary<string, BrowserCollectionMapping> CallingProcessToInstallationName = new Dictionary<string, BrowserCollectionMapping>
        {
            { BrowserCallingProcess.FIREFOX, new BrowserCollectionMapping(BrowserInstallationName.FIREFOX,false) },
            { BrowserCallingProcess.EDGE, new BrowserCollectionMapping( BrowserInstallationName.EDGE, true) },
            { BrowserCallingProcess.INTERNET_EXPLORER, new BrowserCollectionMapping(BrowserInstallationName.INTERNET_EXPLORER, true) },
        };

        /// <summary>
        /// Feature IDs the app recognises. A FeatureCommand carries any non-empty fid, and this
        /// list is not consulted in the parser.
        /// </summary>
        public static List<string> SupportedFeatures = new List<string>
        {
            "subzero",
            "appUpdater"
        };

        public static class CloseAppRetry
        {
            public const long IntervalInMillis = 5 * 1000; // 5 seconds
            /// <summary>
            /// At 5 s per interval, 11 retries take about 55 s.
            /// </summary>
            public const long MaximumRetries = 11; // 11 times ~= 1 minute
        }

        // Name and display name of the Crypto Service
        public static class CryptoService
        {
            public const string DisplayName = @"Valnovan Crypto Service";
            public const string ServiceName = @"ValnovanCryptoService";

            public const string KeyStorageFolderName = @"Valnovan\Keys";
        }

        public static class DesktopSession
        {
            public static readonly TimeSpan DefaultTokenLifetime = TimeSpan.FromHours(12);
        }

        public static class Domains
        {
            /// <summary>
            /// The optional "(.+\.)?" group lets both the bare domain and any subdomain match. The
            /// ^ and $ anchors stop suffixes such as vendor.example.other from matching.
            /// </summary>
            public static readonly Regex Valnovan = new Regex(@"^(.+\.)?vendor\.example$");
            public static readonly Regex Calranex = new Regex(@"^(.+\.)?parentvendor\.example$");
            /// <summary>
            /// [\w-]+ allows exactly one label before endpointhealth, so deeper subdomains do not
            /// match.
            /// </summary>
            public static readonly Regex EndpointHealth = new Regex(@"^[\w-]+\.endpointhealth\.devicevendor\.example$");
            public static readonly Regex EndpointHealthFirst = new Regex(@"^endpointhealth-first\.test\.devicevendor\.example$");
            /// <summary>
            /// [\.dev]* is a character class, so it matches any run of '.', 'd', 'e' or 'v', not
            /// only the literal ".dev".
            /// </summary>
            public static readonly Regex SSEPostureKubernetes = new Regex(@"^sseposture-[\w-]+\.k8s[\.dev]*\.infra\.example$");
            public static readonly Regex SSEPostureMelmerex = new Regex(@"^sseposture-[\w-]+\.devicevendor\.example$");
            public static readonly Regex EndpointHealthDev = new Regex(@"^[\w-]+\.endpointhealth\.test\.devicevendor\.example$");
            public static readonly Regex EndpointHealthLocal = new Regex(@"^endpointhealth-node1\.dev\.example$");
            public static readonly Regex EndpointHealthLocalShort = new Regex(@"^endpointhealth$");
            public static readonly Regex SSEPostureLocal = new Regex(@"^sseposture-node1\.dev\.example$");
            public static readonly Regex SSEPostureLocalShort = new Regex(@"^sseposture$");
            /// <summary>
            /// This pattern has no ^ anchor, so any host ending in .nip.io or .ngrok.io matches.
            /// </summary>
            public static readonly Regex LocalDNS = new Regex(@"\.(nip|ngrok)\.io$");
            public static readonly Regex LocalHost = new Regex(@"^localhost$");
            public static readonly Regex ValnovanDownload = new Regex(@"^dl\.devicevendor\.example$");
        }

        /// <summary>
        /// Each list is a set of host patterns. A host is accepted when it matches any one of them.
        /// </summary>
        public static class UriAllowLists
        {
            public static IReadOnlyCollection<Regex> OpenURI = new List<Regex>
            {
                Domains.Valnovan,
                Domains.Calranex
            };

            /// <summary>
            /// RequestCommand and SseRequestCommand hold the same entries. A change to one does not
            /// carry over to the other.
            /// </summary>
            public static IReadOnlyCollection<Regex> RequestCommand = new List<Regex>
            {
                Domains.ValnovanDownload,
                Domains.EndpointHealth,
                Domains.EndpointHealthFirst,
                Domains.SSEPostureKubernetes,
                Domains.SSEPostureMelmerex
            };

            public static IReadOnlyCollection<Regex> SseRequestCommand = new List<Regex>
            {
                Domains.ValnovanDownload,
                Domains.EndpointHealth,
                Domains.EndpointHealthFirst,
                Domains.SSEPostureKubernetes,
                Domains.SSEPostureMelmerex
            };

            /// <summary>
            /// A superset of RequestCommand that adds the test, local and short-name hosts.
            /// </summary>
            public static IReadOnlyCollection<Regex> DebugRequestCommand = new List<Regex>
            {
                Domains.ValnovanDownload,
                Domains.EndpointHealth,
                Domains.EndpointHealthFirst,
                Domains.EndpointHealthDev,
                Domains.EndpointHealthLocal,
                Domains.EndpointHealthLocalShort,
                Domains.SSEPostureLocal,
                Domains.SSEPostureLocalShort,
                Domains.SSEPostureKubernetes,
                Domains.SSEPostureMelmerex,
            };
        }

        public static class HealthRetry
        {
            public const long IntervalInMillis = 5 * 1000; // 5 seconds
            /// <summary>
            /// At 5 s per interval, 11 retries take about 55 s.
            /// </summary>
            public const long MaximumRetries = 11; // 11 times ~= 1 minute
        }

        // Pipe names have major restrictions on Mac.
        // Mac restricts pipe names to be no longer than 31 bytes, including the forward slash.
        // Front it with a path to allow using more than 25 characters.
        public static class NamedPipes
        {
            public const string PipeNamePrefix = @"com.melmerex.dha";
            /// <summary>
            /// Each pipe name joins the prefix and a suffix with '.', for example
            /// com.melmerex.dha.register.
            /// </summary>
            public const string RegisterPipeName = PipeNamePrefix + "." + "register";
            public const string GetComputerKeyPipeName = PipeNamePrefix + "." + "get_compkey";
            public const string SignPayloadPipeName = PipeNamePrefix + "." + "sign_payload";
            public const string ValidateSignaturePipeName = PipeNamePrefix + "." + "validate_signature";
            public const string CleanupRegistrationDataPipeName = PipeNamePrefix + "." + "cleanup_registration_data";

            public const int ClientConnectionTimeoutInMillis = 2000; // 2 seconds
            public const int ReadBufferSize = 1024 * 16; // 16 kb
            
            /// <summary>
            /// Each entry pairs a file path with a product name. A client must match both halves of
            /// one pair.
            /// </summary>
            public static ISet<(string FilePath, string ProductName)> ClientAllowList = new HashSet<(string, string)>
            {
                (@"Microsoft Windows", "Windows Logon Application"),
                (@"Microsoft Windows", "Windows Logon User Interface Host")
            };
        }

        public static class Keys
        {
            /// <summary>
            /// Exactly 20 characters, uppercase A-Z or digits only. Lowercase letters fail.
            /// </summary>
            public const string ValidStandardKeyRegex = @"^[A-Z0-9]{20}$";
        }

        public static class Linux
        {
            private const string ConfigurationBasePath = @"/etc/opt/valnovan/devicehealth";

            public static class Encryption
            {
                public const string CryptSetup = @"cryptsetup";
                public const string FindMnt = @"findmnt";
                public const string MapperPath = @"/dev/mapper";
            }

            public static class Http
            {
                public const string CertificatePath = ConfigurationBasePath + @"/https/lantelor.pfx";
            }

            public static class Rpc
            {
                public const string KeysPath = ConfigurationBasePath + @"/keys";
            }

            public static class Tcp
            {
                public const string TablePath = @"/proc/net/tcp";
            }
        }

        public static class OsUpdates
        {
            public const long OnlineCheckIntervalInMillis = 2 * 60 * 60 * 1000; // 2 hours
        }

        public static class PayloadSigning
        {
            public const string AKeyParamName = "akey";
            public const string UKeyParamName = "ukey";
        }

        public static class ProcessDetection
        {
            public const string BrowserLabel = "browser_label";
            public const string BrowserVersion = "browser_version";
            public const string BrowserProcessName = "browser_process_name";
            public const string ProcessFileName = "process_file_name";
            public const string BrowserProcessOwner = "browser_process_owner";
        }

        public static class Registry
        {
            // Windows Registry Paths
            // NOTE: The paths must include the preceding segments from `HKEY_CURRENT_USER\Software\`
            public const string USER_SUBKEY = @"SOFTWARE\" + InternalAppId;
            public const string LOCAL_MACHINE_SUBKEY = @"SOFTWARE\Valnovan\LanteLor";

            // Unused keys
            public const string VERBOSE_LOG_VALUE_KEY = "preferences_verbose_log";

            // Setting keys (!!!!! DEPRECATED: Use Preferences API for new keys !!!!!)
            public const string VERBOSE_LOGGING_ENABLED_KEY = "verbose_logging_enabled";

            // Group policy keys (!!!!! DEPRECATED: Use Preferences API for new keys !!!!!)
            public const string PASSWORD_CHECK_DISABLED_KEY = "password_check_disabled";
            public const string DESKTOP_SESSIONS_DISABLED_KEY = "desktop_sessions_disabled";
            public const string DESKTOP_SESSIONS_PREFERENCE_VISIBLE_KEY = "desktop_sessions_preference_visible";

            // Intune ID keys
            public const string INTUNE_ID_SUBKEY = @"SOFTWARE\Microsoft\Provisioning\Diagnostics\AutoPilot\EstablishedCorrelations";
            public const string ENROLLMENTS_SEARCH = @"SOFTWARE\Microsoft\Enrollments";
            public const string INTUNE_ID_ENROLLMENTS_SUBKEY_FILTER = "DMClient";
            public const string INTUNE_ID_ENROLLMENTS_SUBKEY = @"MS DM Server";
            public const string INTUNE_ID_VALUE_KEY = "EntDMID";

            // AMP ID
            public const string AMP_GUID_SUBKEY = @"SOFTWARE\Immunet Protect";
            public const string AMP_GUID_VALUE_KEY = "guid";

            // Workspaceone ID
            public const string WORKSPACE_ONE_SUBKEY = @"SOFTWARE\Microsoft\Provisioning\OMADM\MDMDeviceID";
            public const string WORKSPACE_ONE_CLIENT_ID_VALUE = "DeviceClientId";

            // Online Windows Updates checking feature
            public const string ONLINE_WINDOWS_UPDATES_ENABLED_KEY = "online_windows_updates_checking";
            public const string PER_USER_SALT_KEY = "Salt";
            public const string ServicesRegistryPath = @"SYSTEM\CurrentControlSet\Services\";
            public const string ServicesRegistryValueName = @"ImagePath";
            public const string NET_FRAMEWORK_VERSION_SUBKEY = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
            public const string NET_FRAMEWORK_VERSION_VALUE = @"Release";
            public const string TPM_KEYS_SUBKEY = @"SOFTWARE\LanteLor\Keys";

            public static class Firewall
            {
                private const string GROUP_POLICY_SUBKEY = @"SOFTWARE\Policies\Microsoft\WindowsFirewall";
                private const string MDM_SUBKEY = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\Mdm";
                private const string STANDARD_PROFILE = "StandardProfile";
                private const string PRIVATE_PROFILE = "PrivateProfile";
                private const string PUBLIC_PROFILE = "PublicProfile";
                private const string DOMAIN_PROFILE = "DomainProfile";
                // Windows Firewall Registry Paths
                public const string GROUP_POLICY_STANDARD_PROFILE = GROUP_POLICY_SUBKEY + @"\" + STANDARD_PROFILE;
                public const string GROUP_POLICY_PRIVATE_PROFILE = GROUP_POLICY_SUBKEY + @"\" + PRIVATE_PROFILE;
                public const string GROUP_POLICY_PUBLIC_PROFILE = GROUP_POLICY_SUBKEY + @"\" + PUBLIC_PROFILE;
                public const string GROUP_POLICY_DOMAIN_PROFILE = GROUP_POLICY_SUBKEY + @"\" + DOMAIN_PROFILE;
                /// <summary>
                /// This constant is built from STANDARD_PROFILE, not PRIVATE_PROFILE, despite its
                /// name.
                /// </summary>
                public const string MDM_PRIVATE_PROFILE = MDM_SUBKEY + @"\" + STANDARD_PROFILE;
                public const string MDM_PUBLIC_PROFILE = MDM_SUBKEY + @"\" + PUBLIC_PROFILE;
                public const string MDM_DOMAIN_PROFILE = MDM_SUBKEY + @"\" + DOMAIN_PROFILE;
                public const string ENABLED_VALUE = "EnableFirewall";
            }
        }

        public static class RequestValidation
        {
            public const string HttpOrigin = "http_origin";
        }

        // Time interval between scans for Wi-Fi network data is to be collected and refreshed
        public static class WiFi
        {
            public const long InitialScanIntervalInMillis = 30 * 1000; // 30 sec
            public const long ScanIntervalInMillis = 15 * 60 * 1000; // 15 mins
            /// <summary>
            /// Networks beyond 100 are left out when the fingerprint is built.
            /// </summary>
            public const int MaxNetworksForFingerprint = 100;

            // To match the behavior of legacy Python code we are supporting, we must use a value of 100.
            // This needs to be a fixed number on v2 because otherwise our new Fingerprint changes would
            // create "new" networks when we move between V1 from V2. These "new" networks are then surfaced
            // in Diagnostics in the admin panel as "infected" networks. We don't want this.
            public const int FingerprintSize = 100;
        }

        // Trusted Peer device messaging related constants
        public static class TrustedPeerMessaging
        {
            public enum Transport
            {
                Invalid,
                TCP,
                NamedPipe
            }

            /// <summary>
            /// A 4-byte header comes before each message body.
            /// </summary>
            public const int HeaderPacketLength = 4;
            /// <summary>
            /// 65535 is the largest value that fits in an unsigned 16-bit length.
            /// </summary>
            public const int MaximumMessageLengthBytes = 65535;
            public const int DefaultResponseTimeoutMilliseconds = 5 * 60 * 1000; // 5 minutes

            /// <summary>
            /// This value is in seconds, unlike the millisecond timeouts next to it.
            /// </summary>
            public const int TrustedPeerMessageBrokerConnectRetryInterval = 15; // 15 sec
            public const int MaximumHealthAppReadLockTimeoutInMillis = 60000; // 1 minute
            public const int MaximumHealthAppWriteLockTimeoutInMillis = 10; // 10 millis

            // Pipe names have major restrictions on Mac.
            // Mac restricts pipe names to be no longer than 31 bytes, including the forward slash.
            // Front it with a path to allow using more than 25 characters.
            private const string NamedPipePrefix = @"com.melmerex.messagebroker";

            public const string SecureClientListenerNamedPipe = NamedPipePrefix + "." + "sc";
            // TCP Server port for listening to Secure Client connection
            public const int SecureClientListenerPort = 38357;

            public const string HealthAppListenerNamedPipe = NamedPipePrefix + "." + "dha";
            // TCP Server port for listening to Health App connection
            public const int HealthAppListenerPort = 38356;

            public const string HealthAppSseActivatedEndpoint = "MSB.SSE.HealthAppActivated";
            public const string HealthAppSseDeactivatedEndpoint = "MSB.SSE.HealthAppDeactivated";
            public const string HealthAppSseTriggerEndpoint = "DHA.SSE.Trigger";
            public const string HealthAppSseRegisterEndpoint = "DHA.SSE.Register";

            /// <summary>
            /// Allow List for common name in the leaf certificate or binary of a Secure Client connection.
            /// </summary>
            public static readonly string[] TrustedCertificateAllowedLeafCommonNames =
            {
                "Calranex Systems, Inc.",
                "MelmeRex LLC",
            };

            /// <summary>
            /// Root certificate thumbprints that we allow for DHA trusted peer signature validation.
            /// </summary>
            public static readonly string[] TrustedCertificateAllowedRootThumbprints =
            {
                "3E:90:99:B5:01:5E:8F:48:6C:00:BC:EA:9D:11:1E:E7:21:FA:BA:35:5A:89:BC:F1:DF:69:56:1E:3D:C6:32:5C", // DigiCert Trusted G4 Timestamping RSA4096 SHA256 2025 CA1
                "55:2F:7B:DC:F1:A7:AF:9E:6C:E6:72:01:7F:4F:12:AB:F7:72:40:C7:8E:76:1A:C2:03:D1:D9:D2:0A:C8:99:88", // DigiCert Trusted Root G4
            };

            // Device Health App Messaging-related error messages
            public static class Errors
            {
                /// <summary>
                /// Format placeholders: {0} is the field, {1} the raw value and {2} the target
                /// type.
                /// </summary>
                public const string TypeMismatchError = "Type mismatch in {0}: The value '{1}' cannot be parsed as an {2}.";
            }
        }
    }
}
