namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Disk encryption check; callers get only an on or off answer.
    /// </summary>
    public interface IEncryptionService
    {
        /// <summary>
        /// Determines if the system disk is encrypted.
        /// </summary>
        bool IsEnabled();
    }
}
