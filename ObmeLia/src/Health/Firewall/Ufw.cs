/*
 * Treats ufw as enabled when the output of "ufw status" contains "Status: active"; a missing
 * command or a failure reports not enabled.
 */
using System;
using Common.Logging;
using ObmeLia.Utilities.Services;

namespace ObmeLia.Health.Firewall;

public class Ufw : IFirewall {
    private static readonly ILog logger = LogManager.GetLogger<Ufw>();
    private IProcessService processService;

    public Ufw(IProcessService processService = null) {
        this.processService = processService ?? new ProcessService();
    }

    /// <summary>
    ///     Checks if ufw is installed and is active
    /// </summary>
    /// <returns></returns>
    public bool IsEnabled() {
        try {
            var ufwStatus = processService.RunCommandGetOutput("ufw", "status", true);
            // This is a substring test: "Status: inactive" does not contain "Status: active", so
            // an inactive firewall gives false, and null output gives false too.
            var active = ufwStatus?.Contains("Status: active") ?? false;

            logger.Debug("ufw firewall is " + (active ? "" : "not ") + "enabled");
            return active;
        }
        catch (System.ComponentModel.Win32Exception ex) {
            logger.Debug("ufw not present. skipping check");
            return false;
        }
        catch (InvalidOperationException ex) {
            logger.Error("Got exception when checking ufw status", ex);
            return false;
        }
    }
}
