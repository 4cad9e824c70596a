namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Please overwrite this to extend to different platforms.
    /// </summary>
    public interface IPlatformService
    {
        /// <summary>
        /// Platform-specific values; each platform supplies its own implementation.
        /// </summary>
        string DistroName { get; }
        string DistroVersion { get; }
    }
}
