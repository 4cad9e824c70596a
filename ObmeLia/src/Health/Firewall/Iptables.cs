/*
 * Treats iptables as enabled only when its rule listing sets the INPUT chain's default policy to
 * DROP.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Common.Logging;
using ObmeLia.Utilities.Services;

namespace ObmeLia.Health.Firewall;

public class Iptables : IFirewall {
    private static readonly ILog logger = LogManager.GetLogger<Iptables>();

    private IProcessService processService;

    public Iptables(IProcessService processService = null) {
        this.processService = processService ?? new ProcessService();
    }

    /// <summary>
    ///     Checks with iptables if there is a default deny policy for incoming connections.
    /// </summary>
    /// <returns></returns>
    public bool IsEnabled() {
        try {
            var iptablesOut = processService.RunCommandGetOutput("iptables", "-S", true);
            // iptables -S prints policies as lines such as "-P INPUT ACCEPT". Lines are trimmed
            // and matched whole, so ACCEPT or a DROP rule added with -A does not count, and null
            // output becomes no lines.
            var lines = iptablesOut?.Split('\n', StringSplitOptions.TrimEntries) ?? Array.Empty<string>();

            var enabled = lines.Contains("-P INPUT DROP");
            logger.Debug("iptables is " + (enabled ? "" : "not ") + "enabled");
            return enabled;
        }
        catch (Win32Exception ex) {
            logger.Debug("iptables not present. skipping check");
            return false;
        }
        catch (InvalidOperationException ex) {
            logger.Error("Got exception when checking iptables", ex);
            return false;
        }
    }
}
