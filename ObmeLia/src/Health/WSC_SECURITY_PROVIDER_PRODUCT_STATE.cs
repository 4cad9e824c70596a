namespace ObmeLia.Health
{
    /// <summary>
    /// WSC_SECURITY_PRODUCT_STATE (iwscapi.h): the state of a Windows Security Center product.
    /// </summary>
    public enum WSC_SECURITY_PROVIDER_PRODUCT_STATE
    {
        On = 0,
        Off = 1,
        Snoozed = 2,
        Expired = 3
    }
}
