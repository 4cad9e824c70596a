namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Reads the distribution from /etc/os-release: DistroName is its ID (for example "ubuntu"),
    /// DistroVersion its VERSION_ID (for example "22.04"); a missing key gives null.
    /// </summary>
    public class PlatformService : IPlatformService
    {
        private const string OsReleasePath = "/etc/os-release";

        public string DistroName => GetOsReleaseValue("ID");

        public string DistroVersion => GetOsReleaseValue("VERSION_ID");

        /// <summary>
        /// Lines are KEY=value, and the value may be quoted: VERSION_ID="22.04" gives 22.04.
        /// </summary>
        private static string GetOsReleaseValue(string key)
        {
            var line = File.ReadAllLines(OsReleasePath).FirstOrDefault(l => l.StartsWith(key + "="));
            return line?.Substring(key.Length + 1).Trim().Trim('"', '\'');
        }
    }
}
