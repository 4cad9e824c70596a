namespace ObmeLia.Enums
{
    /// <summary>
    /// Result of IAuthenticodeCertificateService's peer certificate checks. Nothing on Linux
    /// implements them, so no value is named yet.
    /// </summary>
    public enum AuthenticodeCertCheckResult
    {
    }
}
