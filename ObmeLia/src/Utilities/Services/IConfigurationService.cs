namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// User and system settings reported with a health check. Null means the setting does not exist
    /// on this platform.
    /// </summary>
    public interface IConfigurationService
    {
        bool? GetLaunchAtLogin();
        bool? GetVerboseLoggingEnabled();
        bool? IsDesktopSessionsDisabled();
        bool? IsEncryptionRowHidden();
        bool? IsFirewallRowHidden();
        bool? IsUpdatesRowHidden();
        bool? IsPasswordRowHidden();
        bool? IsAppUpdaterEnabled();
        bool? IsAppUpdaterRemoved();
    }
}
