/*
 * Turns a FileSignatureCheckResult into the snake_case string reported through the API. Several
 * strings differ from the enum names: BadDigest becomes "file_hash_does_not_match", UntrustedRoot
 * "untrusted_certificate", RevokedCertificate "certificate_revoked" and UnknownSubject
 * "unknown_file_type". Any value without a case, including one cast from an undefined integer,
 * falls to "unknown_invalid_status", which is distinct from the UnknownFailure string
 * "unknown_failure".
 */
namespace ObmeLia.Enums
{
    public static class SignatureCheckResultExtensions
    {
        public static string ToApiString(this FileSignatureCheckResult me)
        {
            switch (me)
            {
                case FileSignatureCheckResult.Validated:
                    return "validated";

                case FileSignatureCheckResult.BadDigest:
                    return "file_hash_does_not_match";

                case FileSignatureCheckResult.UnknownProvider:
                    return "unknown_provider";

                case FileSignatureCheckResult.NoSignature:
                    return "no_signature";

                case FileSignatureCheckResult.UntrustedRoot:
                    return "untrusted_certificate";

                case FileSignatureCheckResult.UnknownFailure:
                    return "unknown_failure";

                case FileSignatureCheckResult.ExplicitDistrust:
                    return "explicit_distrust";

                case FileSignatureCheckResult.RevokedCertificate:
                    return "certificate_revoked";

                case FileSignatureCheckResult.CertificateExpired:
                    return "certificate_expired";

                case FileSignatureCheckResult.UnknownSubject:
                    return "unknown_file_type";

                default:
                    return "unknown_invalid_status";
            }
        }
    }
}
