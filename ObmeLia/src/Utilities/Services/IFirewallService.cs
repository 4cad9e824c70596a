using Microsoft.Win32;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Contract for the firewall check; callers get only an on or off answer, with no per-profile
    /// detail.
    /// </summary>
    public interface IFirewallService
    {
        /// <summary>
        /// Determines if the Windows Firewall is enabled or not.
        /// </summary>
        bool IsFirewallEnabled();
    }
}
