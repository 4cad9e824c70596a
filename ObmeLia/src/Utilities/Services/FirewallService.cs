/*
 * Reports whether any firewall is on by asking each injected firewall implementation, and refuses
 * to be constructed with a null or empty list.
 */
using ObmeLia.Health.Firewall;

namespace ObmeLia.Utilities.Services
{
    public class FirewallService : IFirewallService
    {
        private List<IFirewall> supportedFirewalls;

        /// Throws when no firewall implementations are provided
        public FirewallService(List<IFirewall> supportedFirewalls)
        {
            if (supportedFirewalls == null || supportedFirewalls.Count == 0)
            {
                throw new ArgumentException("No firewall implementations provided");
            }
            this.supportedFirewalls = supportedFirewalls;
        }

        public bool IsFirewallEnabled()
        {
            // Any stops at the first implementation that reports enabled, so the ones after it are
            // not queried.
            return supportedFirewalls.Any(f => f.IsEnabled());
        }
    }
}
