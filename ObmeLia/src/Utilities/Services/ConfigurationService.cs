namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Linux has none of these settings, so every answer is null.
    /// </summary>
    public class ConfigurationService : IConfigurationService
    {
        public bool? GetLaunchAtLogin() => null;
        public bool? GetVerboseLoggingEnabled() => null;
        public bool? IsDesktopSessionsDisabled() => null;
        public bool? IsEncryptionRowHidden() => null;
        public bool? IsFirewallRowHidden() => null;
        public bool? IsUpdatesRowHidden() => null;
        public bool? IsPasswordRowHidden() => null;
        public bool? IsAppUpdaterEnabled() => null;
        public bool? IsAppUpdaterRemoved() => null;
    }
}
