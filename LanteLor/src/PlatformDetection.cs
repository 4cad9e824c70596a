namespace System
{
    /// <summary>
    /// Facts about the platform the service runs on.
    /// </summary>
    internal static class PlatformDetection
    {
        /// <summary>
        /// True only when the process runs as root.
        /// </summary>
        public static bool IsSuperUser => Environment.IsPrivilegedProcess;
    }
}
