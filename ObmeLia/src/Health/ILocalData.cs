namespace ObmeLia.Health
{
    /// <summary>
    /// Local data kept for one user of the device.
    /// </summary>
    public interface ILocalData
    {
        /// <summary>
        /// Salt value for this user
        /// </summary>
        string Salt { get; }
    }
}
