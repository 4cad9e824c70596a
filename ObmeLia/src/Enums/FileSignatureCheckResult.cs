namespace ObmeLia.Enums
{
    /// <summary>
    /// Result of checking a file's Authenticode signature, reported through ToApiString.
    /// </summary>
    public enum FileSignatureCheckResult
    {
        Validated,

        /// <summary>
        /// The same value as Validated: the file is signed with a valid signature and matching hash.
        /// </summary>
        Valid = Validated,

        BadDigest,
        UnknownProvider,
        NoSignature,
        UntrustedRoot,
        UnknownFailure,
        ExplicitDistrust,
        RevokedCertificate,
        CertificateExpired,
        UnknownSubject
    }
}
