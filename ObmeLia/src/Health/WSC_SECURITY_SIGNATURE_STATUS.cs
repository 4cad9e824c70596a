namespace ObmeLia.Health
{
    /// <summary>
    /// WSC_SECURITY_SIGNATURE_STATUS (iwscapi.h): whether a Windows Security Center product's
    /// signatures are up to date.
    /// </summary>
    public enum WSC_SECURITY_SIGNATURE_STATUS
    {
        OutOfDate = 0,
        UpToDate = 1
    }
}
