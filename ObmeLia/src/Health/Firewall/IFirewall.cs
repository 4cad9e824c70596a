namespace ObmeLia.Health.Firewall;

/// <summary>
/// One firewall tool's check of whether it is on.
/// </summary>
public interface IFirewall {
    bool IsEnabled();
}
