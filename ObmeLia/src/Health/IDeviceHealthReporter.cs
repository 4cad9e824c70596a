/*
 * PerformHealthCheck collects an IHealthCheckData, and its optional arguments carry the request's
 * context, such as the transaction id, origin, browser file and owner, and desktop session key.
 * PerformAbbreviatedHealthCheck is the synchronous variant and takes no arguments. The reporting
 * methods send data to a given URI and return a DeviceHealthReportResult. The sign and register
 * variants take unsigned HealthCheckData with key strings, and registering also takes compkey and
 * a missing-key flag.
 */
using ObmeLia.Communication;
using System;
using System.Threading.Tasks;

namespace ObmeLia.Health
{
    /// <summary>
    /// Runs device health checks and reports their results to the endpoint-health service.
    /// </summary>
    public interface IDeviceHealthReporter
    {
        Task<DeviceHealthReportResult> ReportHealthData(Uri requestUri, IHealthCheckData data);
        Task<DeviceHealthReportResult> ReportSecureHealthPayload(Uri requestUri, SecureHealthPayload payload);
        Task<IHealthCheckData> PerformHealthCheck(string transactionId = "", bool checkForOsUpdates = false,
            CommunicationScheme communicationScheme = null, string httpOrigin = null, string browserFilename = null, string browserProcessOwner = null, string desktopSessionKey = null, bool regenDesktopSession = false);
        IHealthCheckData PerformAbbreviatedHealthCheck();
        Task<DeviceHealthReportResult> SignAndReportHealthData(Uri requestUri, HealthCheckData unsignedHealthData, string akey, string ukey);
        Task<DeviceHealthReportResult> RegisterAndReportHealthData(Uri requestUri, HealthCheckData unsignedHealthData, string akey, string ukey, string compkey, bool isComputerPublicKeyMissing);
    }
}
