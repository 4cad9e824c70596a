using System.Security.Cryptography.X509Certificates;
using ObmeLia.Enums;
using ObmeLia.Extensions;

namespace ObmeLia.Utilities.Services.Certificates
{
    /// <summary>
    /// Holds the result of an Authenticode signature check together with the signer certificate and
    /// its chain.
    /// </summary>
    public class AuthenticodeCertificateValidationData
    {
        /// <summary>
        /// Certificate in Authenticode signature trusted and validated.
        /// </summary>
        public X509Certificate2? Certificate { get; private set; }

        /// <summary>
        /// Full certification chain.
        /// </summary>
        public X509Certificate2Collection? CertificateChain { get; private set; }

        /// <summary>
        /// Result of the signature check.
        /// Valid means that the file is signed and with a valid signature and matching hash.
        /// </summary>
        public FileSignatureCheckResult SignatureCheckResult { get; private set; }

        /// <summary>
        /// File description provided by signer.
        /// </summary>
        public string? FileDescription { get; private set; }

        /// <summary>
        /// Constructor for the authenticode certificate validation data class.
        /// </summary>
        /// <param name="Certificate"></param>
        /// <param name="SignatureCheckResult"></param>
        /// <param name="FileDescription"></param>
        /// <param name="CertificateChain"></param>
        public AuthenticodeCertificateValidationData(
            X509Certificate2? Certificate = null,
            FileSignatureCheckResult SignatureCheckResult = FileSignatureCheckResult.UnknownFailure,
            string? FileDescription = null,
            X509Certificate2Collection? CertificateChain = null)
        {
            // With the default arguments, the object reports UnknownFailure and Valid is false.
            this.Certificate = Certificate;
            this.SignatureCheckResult = SignatureCheckResult;
            this.FileDescription = FileDescription;
            this.CertificateChain = CertificateChain;
        }

        /// <summary>
        /// Validity status based on SignatureCheckResult.
        /// </summary>
        public bool Valid => SignatureCheckResult == FileSignatureCheckResult.Valid;

        /// <summary>
        /// Common name as specified in Certificate subject.
        /// </summary>
        public string? CommonName => Certificate?.GetSubjectCommonName();
    }
}
