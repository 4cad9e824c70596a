using Common.Logging;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace ObmeLia.Utilities.Services
{
    public interface IServerCertificateService
    {
        /// <summary>
        /// Validates the provided certificate during the SSL/TLS negotiation process
        /// to provide pinning against known valid CA certificate SHA-256 hashes
        /// </summary>
        bool ServerCertificateValidation(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyErrors);

        /// <summary>
        /// Validates the certificate chain when the certificate service is being used to connect to a private RPC endpoint.
        /// That is, it makes sure the last certificate is a known CA certificate SHA-256.
        /// </summary>
        bool IsCaPinningValid(X509Chain chain);
    }

    public class ServerCertificateService : IServerCertificateService
    {
        private static ILog logger = LogManager.GetLogger<ServerCertificateService>();
        private HashSet<string> CertificateShas;

        public ServerCertificateService(HashSet<string> certificateShas)
        {
            CertificateShas = certificateShas;
        }

        /// <summary>
        /// Hashes the entire DER encoding of the last chain element, usually the root, and compares
        /// it to the pinned set.
        /// </summary>
        public bool IsCaPinningValid(X509Chain chain)
        {
            // The last certificate in the chain should be one of the pinned CA
            // certificates.
            X509Certificate2? rootCertificate = chain.ChainElements.Cast<X509ChainElement>().LastOrDefault()?.Certificate;
            if (rootCertificate == null)
            {
                return false;
            }

            byte[] certificateHash;
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            {
                certificateHash = sha256.ComputeHash(rootCertificate.RawData);
            }

            // BitConverter yields uppercase hex pairs joined by dashes, e.g. "0A-1B-...", so
            // pinned entries must use that exact form.
            string sha = BitConverter.ToString(certificateHash);
            return CertificateShas.Contains(sha);
        }

        public bool ServerCertificateValidation(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyErrors)
        {
            logger.Debug("Performing validation of server certificate");
            if (cert == null || chain == null)
            {
                logger.Error("No certificate or chain found during certificate validation");
                return false;
            }

            // Normal platform chain and name validation must pass first; pinning only adds to it.
            if (policyErrors != SslPolicyErrors.None)
            {
                logger.Error($"Encountered policy errors {policyErrors} during certificate validation");

                // dump server certificate on pin validation error for debug purposes.
                WriteServerCertificateToDisk(cert);
                return false;
            }

            // Do additional validation if we are using a WebRequest.
            if (!(sender is System.Net.WebRequest || sender is System.Net.Http.HttpRequestMessage))
            {
                logger.Error("Invalid web request sent for certificate validation");
                WriteServerCertificateToDisk(cert);
                return false;
            }

            bool isValid = IsCaPinningValid(chain);
            if (!isValid)
            {
                logger.Error($"Invalid server certificate found; not in pinned list ({CertificateShas.Count})");

                // dump server certificate on pin validation error for debug purposes.
                WriteServerCertificateToDisk(cert);
            }

            return isValid;
        }

        private void WriteServerCertificateToDisk(X509Certificate cert)
        {
            // Certificates are dumped only when debug logging is on, so failures normally write
            // nothing to disk.
            if (!logger.IsDebugEnabled)
            {
                return;
            }

            // dump server certificate on pin validation error for debug purposes.
            var directory = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                         "LanteLor", "Logs", "InvalidServerCerts");
            _ = System.IO.Directory.CreateDirectory(directory);

            // Timestamp plus a GUID keeps file names unique when several failures happen within
            // the same second.
            string filename = Path.Combine(directory, "server-" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss-") + Guid.NewGuid().ToString() + ".cer");
            File.WriteAllBytes(filename, cert.Export(X509ContentType.Cert));
            logger.Debug("Wrote invalid server certificate to " + filename);
        }
    }
}
