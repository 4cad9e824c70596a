/*
 * Reports firewalld as enabled when "firewall-cmd --state" exits with code 0.
 */
using System;
using System.ComponentModel;
using Common.Logging;
using ObmeLia.Utilities.Services;

namespace ObmeLia.Health.Firewall;

public class Firewalld : IFirewall {
    private static readonly ILog logger = LogManager.GetLogger<Firewalld>();

    private IProcessService processService;

    public Firewalld(IProcessService processService = null) {
        this.processService = processService ?? new ProcessService();
    }

    /// <summary>
    ///     Checks if firewalld is enabled.
    /// </summary>
    /// <returns></returns>
    public bool IsEnabled() {
        // A Win32Exception is treated as firewall-cmd being absent, and an
        // InvalidOperationException is logged as an error; both report not enabled. Any other
        // exception propagates to the caller.
        try {
            var exitCode = processService.RunCommandGetExitCode("firewall-cmd", "--state");
            var enabled = exitCode == 0;
            logger.Debug("firewalld is " + (enabled ? "" : "not ") + "enabled");
            return enabled;
        }
        catch (Win32Exception ex) {
            logger.Debug("firewall-cmd not present. skipping check");
            return false;
        }
        catch (InvalidOperationException ex) {
            logger.Error("Got exception when checking firewall-cmd state", ex);
            return false;
        }
    }
}
