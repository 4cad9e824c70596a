namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Values read from this machine's SMBIOS tables.
    /// </summary>
    public interface IDmiDecodeService
    {
        /// <summary>
        /// The SMBIOS system (product) UUID.
        /// </summary>
        string SystemUuid { get; }
    }
}
