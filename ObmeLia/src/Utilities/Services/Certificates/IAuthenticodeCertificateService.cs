using System.Security.Cryptography.X509Certificates;
using ObmeLia.Enums;

namespace ObmeLia.Utilities.Services.Certificates
{
    /// <summary>
    /// Authenticode certificate checks on signed executable files.
    /// </summary>
    public interface IAuthenticodeCertificateService
    {
        /// <summary>
        /// Extracts the PE-Contained X509 certificate from a signed file. This x509 certificate is opaque and
        /// cannot be validated
        /// </summary>
        /// <param name="fileName">The full path to the signed file to extract the x509 certificate from</param>
        X509Certificate2 ExtractCert(string fileName);

        /// <summary>
        /// Extracts the cert used to sign the signed PE file in the windows authenticode signature. Verifies the authenticode signature against the CA storage
        /// in the windows certificate store and returns the certificate chain along with other data if the signature is valid.
        /// </summary>
        /// <param name="fileName">The full path to the signed file to extract data from</param>
        /// <param name="extractCertificateChain">Whether or not to extract the certificate chain. Enabling this could make this call take a while.</param>
        /// <param name="useWindowsSignedCatalogs">
        ///   RELIES ON CATALOG FILES EXISTING, otherwise this won't work (All Windows files are signed with catalogs).
        ///   If true, if the authenticode PE validation fails it consults a windows catalog to determine whether the PE file was signed as part of the OS distribution or intended to be part of the OS distribution.
        /// </param>
        /// <returns>An CertificateValidationData object with a certificate signature match and the certificate chain</returns>
        AuthenticodeCertificateValidationData ExtractCertificateValidationData(string fileName, bool extractCertificateChain = false,
            bool useWindowsSignedCatalogs = false);

        /// <summary>
        /// Checks to see if two x509 certs match
        /// </summary>
        /// <returns>True if the certificates match</returns>
        bool CertsMatch(X509Certificate2 firstCert, X509Certificate2 secondCert);

        /// <summary>
        /// Used to compare the signature of the peer's application executable to the current application's executable signature.
        /// </summary>
        AuthenticodeCertCheckResult CheckSignatureMatchesCurrentApp(string filePath);
        /// <summary>
        /// Checks the peer file's certificate on its own, unlike CheckSignatureMatchesCurrentApp,
        /// which compares it with this app's signature.
        /// </summary>
        AuthenticodeCertCheckResult CheckTrustedPeerCertificateIsValid(string filePath);
    }
}
