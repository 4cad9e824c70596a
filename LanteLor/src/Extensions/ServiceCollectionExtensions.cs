/*
 * Builds the dependency-injection registrations for the health-check host by adding every service
 * as a singleton through a factory lambda. Each instance is created on first resolution and shared
 * afterwards. Collaborators are wired by resolving other registrations inside those lambdas, so
 * construction follows the dependency graph rather than the order of the calls. Before anything is
 * registered, certificates embedded as assembly resources are hashed into a set of SHA-256 strings
 * for the server certificate service. RegisterServices throws if that set is empty. Many
 * constructors here are deliberately passed null for optional collaborators.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ObmeLia.Configuration;
using ObmeLia.Utilities;
using ObmeLia.Utilities.Services;
using ObmeLia.Utilities.Services.Certificates;
using ObmeLia.WiFi;
using ObmeLia.Web;
using ObmeLia.Health;
using ObmeLia.Health.Firewall;
using ObmeLia.Communication.Handlers;
using ObmeLia.Communication;
using ObmeLia.Communication.Rpc;

using Microsoft.Extensions.DependencyInjection;
using ObmeLia.Utilities.Services.Package;

namespace LanteLor.Extensions
{
    internal static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the interfaces of all of the services used in the health check
        /// </summary>
        /// <returns> The IServiceCollection object needed to build a ServiceProvider </returns>
        public static IServiceCollection RegisterServices(this IServiceCollection services)
        {
            // The list is built once, eagerly, and captured by the FirewallService lambda, so that
            // service receives these three instances in this order, each constructed with null.
            var firewallImplementations = new List<IFirewall>()
            {
                new Ufw(null),
                new Firewalld(null),
                new Iptables(null)
            };

            // The set is computed now rather than inside the lambda, so missing or unreadable
            // certificate resources throw during registration, not on first resolution of
            // IServerCertificateService.
            HashSet<string> pinnedCertificateShas = GetPinnedCertificates();

            // IHashingService is added twice. GetRequiredService returns the last registration, so
            // WiFiService and RegistrationService share the second HashingService instance, while
            // resolving IEnumerable<IHashingService> would yield both. AliveHandler takes no
            // dependencies. ReportHandler, SecureReportHandler and RegisterHandler all share the
            // same IUriHandler, which is the HttpHandler wrapping the single DeviceHealthReporter.
            return services
                .AddSingleton<IProcessService>(sp => new ProcessService())
                .AddSingleton<IEncryptionService>(sp => new LuksEncryptionService(sp.GetRequiredService<IProcessService>(), null))
                .AddSingleton<IDmiDecodeService>(sp => new DmiDecodeService(sp.GetRequiredService<IProcessService>()))
                .AddSingleton<IServerCertificateService>(sp => new ServerCertificateService(pinnedCertificateShas))
                .AddSingleton<ISerializeService>(sp => new SerializeService())
                .AddSingleton<IProcessInfoService>(sp => new ProcessInfoService(null))
                .AddSingleton<IBaseHTTPClient>(sp => new ValnovanHTTPClient(sp.GetRequiredService<ISerializeService>(),
                                                                       sp.GetRequiredService<IServerCertificateService>(),
                                                                       null,
                                                                       null,
                                                                       sp.GetRequiredService<IProcessInfoService>(),
                                                                       sp.GetRequiredService<IProcessService>(),
                                                                       null))
                .AddSingleton<IConfigurationService>(sp => new ConfigurationService())
                .AddSingleton<IPlatformService>(sp => new PlatformService())
                .AddSingleton<IConnectionService>(sp => new ConnectionService(sp.GetRequiredService<IProcessService>(), null))
                .AddSingleton<IFirewallService>(sp => new FirewallService(firewallImplementations))
                .AddSingleton<IHashingService>(sp => new HashingService())
                .AddSingleton<IHealthDataCache>(sp => new HealthDataCache())
                .AddSingleton<IWiFiService>(sp => new WiFiService(sp.GetRequiredService<IHashingService>(), sp.GetRequiredService<IProcessService>()))
                .AddSingleton<WiFiScanner>(sp => new WiFiScanner(null,
                                                                 sp.GetRequiredService<IWiFiService>(),
                                                                 sp.GetRequiredService<IHealthDataCache>(),
                                                                 new TimerAdapter()))
                .AddSingleton<IUserService>(sp => new UserService(null))
                .AddSingleton<IFilesystemService>(sp => new FilesystemService())
                .AddSingleton<ITpmConnector>(sp => new TpmConnector())
                .AddSingleton<ITpmService>(sp => new TpmService())
                .AddSingleton<IKeyStorageService>(sp => new KeyStorageService(Constants.Linux.Rpc.KeysPath, sp.GetRequiredService<IFilesystemService>()))
                .AddSingleton<IECDsaConnector>(sp => new ECDsaConnector())
                .AddSingleton<IHashingService>(sp => new HashingService())
                .AddSingleton<IRegistrationService>(sp => new RegistrationService(sp.GetRequiredService<ITpmConnector>(),
                                                                                  sp.GetRequiredService<ITpmService>(),
                                                                                  sp.GetRequiredService<IKeyStorageService>(),
                                                                                  sp.GetRequiredService<IECDsaConnector>(),
                                                                                  sp.GetRequiredService<IHashingService>()))
                .AddSingleton<IHealthInformationService>(sp => new LinuxHealthInformationService(sp.GetRequiredService<IDmiDecodeService>(),
                                                                                                 sp.GetRequiredService<IEncryptionService>(),
                                                                                                 sp.GetRequiredService<IProcessService>(),
                                                                                                 sp.GetRequiredService<IPlatformService>(),
                                                                                                 sp.GetRequiredService<IFirewallService>(),
                                                                                                 sp.GetRequiredService<IHealthDataCache>(),
                                                                                                 sp.GetRequiredService<IWiFiService>(),
                                                                                                 sp.GetRequiredService<IUserService>(),
                                                                                                 sp.GetRequiredService<ITpmConnector>()))
                .AddSingleton<IRpcConnectionFactory>(sp => new ShimmedRpcConnectionFactory(sp.GetRequiredService<IRegistrationService>()))
                .AddSingleton<IRpcClientService>(sp => new RpcClientService(sp.GetRequiredService<IRpcConnectionFactory>()))
                .AddSingleton<IBluetoothDataExchangeUtilities>(sp => new ObmeLia.Linux.Utilities.BluetoothDataExchangeUtilities())
                .AddSingleton<IDeviceHealthReporter>(sp => new DeviceHealthReporter(sp.GetRequiredService<IHealthInformationService>(),
                                                                                    sp.GetRequiredService<IBaseHTTPClient>(),
                                                                                    sp.GetRequiredService<ISerializeService>(),
                                                                                    sp.GetRequiredService<IConfigurationService>(),
                                                                                    sp.GetRequiredService<IRpcClientService>(),
                                                                                    sp.GetRequiredService<IBluetoothDataExchangeUtilities>()))
                .AddSingleton<IUriHandler>(sp => new HttpHandler(sp.GetRequiredService<IDeviceHealthReporter>()))
                .AddSingleton<AliveHandler>(sp => new AliveHandler())
                .AddSingleton<ReportHandler>(sp => new ReportHandler(sp.GetRequiredService<IUriHandler>(),
                                                                     sp.GetRequiredService<IConnectionService>(),
                                                                     sp.GetRequiredService<IProcessInfoService>(),
                                                                     sp.GetRequiredService<IProcessService>()))
                .AddSingleton<SecureReportHandler>(sp => new SecureReportHandler(sp.GetRequiredService<IUriHandler>(),
                                                                                 sp.GetRequiredService<IConnectionService>(),
                                                                                 sp.GetRequiredService<IProcessInfoService>(),
                                                                                 sp.GetRequiredService<IProcessService>()))
                .AddSingleton<RegisterHandler>(sp => new RegisterHandler(sp.GetRequiredService<IUriHandler>(),
                                                                         sp.GetRequiredService<IConnectionService>(),
                                                                         sp.GetRequiredService<IProcessInfoService>(),
                                                                         sp.GetRequiredService<IProcessService>()));
        }

        /// <summary>
        /// Gets a collection of all of the pinned certificate SHAS from the embedded resources of
        /// the executing assembly.
        /// </summary>
        private static HashSet<string> GetPinnedCertificates()
        {
            // GetExecutingAssembly returns the assembly containing this code, so only certificates
            // embedded in this build are considered.
            Assembly assembly = Assembly.GetExecutingAssembly();

            // Matching is a case-insensitive substring test on the full manifest resource name.
            // For example, a resource whose name contains "PinnedCACerts" anywhere, including its
            // folder prefix, is selected. Every match is then parsed as a certificate.
            var resourcePaths = assembly.GetManifestResourceNames()
                .Where(resourceName => resourceName.Contains("pinnedcacerts", StringComparison.OrdinalIgnoreCase));

            // Select is deferred and is enumerated by the HashSet constructor. The set collapses
            // identical certificates, so the same certificate embedded twice counts once.
            var pinnedCertificateShas = new HashSet<string>(resourcePaths.Select(resourcePath =>
            {
                using Stream stream = assembly.GetManifestResourceStream(resourcePath);
                // A null stream becomes a null entry, and the Where below removes it before it
                // reaches the set.
                if (stream == null)
                {
                    return null;
                }

                byte[] data;
                // The resource is buffered fully because X509Certificate2 is constructed here from
                // a byte array, not from a stream.
                using (var memStream = new MemoryStream())
                {
                    stream.CopyTo(memStream);
                    data = memStream.ToArray();
                }

                // The certificate is disposed at the end of the lambda, because only its raw bytes
                // are needed for the hash.
                using var certificate = new X509Certificate2(data);
                using (SHA256 sha256 = SHA256.Create())
                {
                    // The hash covers RawData, the full encoded certificate. A reissued
                    // certificate with the same key therefore produces a different value.
                    byte [] hashBytes = sha256.ComputeHash(certificate.RawData);
                    // BitConverter.ToString yields uppercase hex pairs joined by hyphens, for
                    // example bytes 0xAB, 0x01 give "AB-01", and 32 hash bytes give a 95-character
                    // string. Anything compared against this set must use the same format.
                    return BitConverter.ToString(hashBytes);
                }
            })
                .Where(s => s != null));

            // The count is zero when no resource name matches or every matching stream was null.
            // The exception then propagates out of RegisterServices before any service is added.
            if (pinnedCertificateShas.Count == 0)
            {
                throw new BadImageFormatException("Pinned certificates are missing. Possible binary corruption?");
            }

            return pinnedCertificateShas;
        }
    }
}
