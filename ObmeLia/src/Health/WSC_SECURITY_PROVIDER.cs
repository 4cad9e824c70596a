using System;

namespace ObmeLia.Health
{
    /// <summary>
    /// WSC_SECURITY_PROVIDER (wscapi.h): the kinds of protection a Windows Security Center
    /// product provides.
    /// </summary>
    [Flags]
    public enum WSC_SECURITY_PROVIDER
    {
        None = 0x0,
        Firewall = 0x1,
        AutoUpdateSettings = 0x2,
        AntiVirus = 0x4,
        AntiSpyware = 0x8,
        InternetSettings = 0x10,
        UserAccountControl = 0x20,
        Service = 0x40,
        All = Firewall | AutoUpdateSettings | AntiVirus | AntiSpyware | InternetSettings | UserAccountControl | Service
    }
}
