/*
 * Wraps a Linux distribution version string for callers that expect the Windows version interface.
 */
namespace ObmeLia.Health
{
    public class LinuxVersion : IWindowsVersion
    {
        private string _version;

        public LinuxVersion(string version)
        {
            _version = version;
        }

        public string API()
        {
            return _version;
        }

        public string HumanReadable()
        {
            // Always prefixes Ubuntu; an empty version gives "Ubuntu ".
            return "Ubuntu " + API();
        }
    }
}
