/*
 * Pins how Ufw, Firewalld and Iptables each decide IsEnabled from one faked command, and that a
 * missing or failing tool counts as off rather than throwing.
 */
using System.ComponentModel;
using ObmeLia.Health.Firewall;
using Xunit;

namespace Security.Tests.ObmeLia;

public class FirewallTests
{
    /// <summary>
    /// Only a Status: active line turns ufw on; inactive or null output reads as off.
    /// </summary>
    [Theory]
    [InlineData("Status: active\n\nTo                         Action      From\n22/tcp                     ALLOW       Anywhere\n", true)]
    [InlineData("Status: inactive\n", false)]
    [InlineData(null, false)]
    public void UfwIsOnOnlyWhenActive(string output, bool expected)
    {
        Assert.Equal(expected, new Ufw(new FakeProcessService("ufw status", output)).IsEnabled());
    }

    /// <summary>
    /// firewalld is judged by exit code alone: 0 is on, and any other code, such as 252, is off.
    /// </summary>
    [Theory]
    [InlineData("0", true)]
    [InlineData("252", false)]
    public void FirewalldIsOnOnlyWhenStateExitsZero(string exitCode, bool expected)
    {
        Assert.Equal(expected, new Firewalld(new FakeProcessService("firewall-cmd --state", exitCode)).IsEnabled());
    }

    /// <summary>
    /// On requires an INPUT default policy of DROP. An ACCEPT policy stays off even with an
    /// appended DROP rule, REJECT does not count, and CRLF line endings must still parse.
    /// </summary>
    [Theory]
    [InlineData("-P INPUT DROP\r\n-P FORWARD DROP\r\n-P OUTPUT ACCEPT\r\n", true)]
    [InlineData("-P INPUT ACCEPT\n-P FORWARD DROP\n-A INPUT -j DROP\n", false)]
    [InlineData("-P INPUT REJECT\n", false)]
    [InlineData(null, false)]
    public void IptablesIsOnOnlyWithDefaultDropOnInput(string output, bool expected)
    {
        Assert.Equal(expected, new Iptables(new FakeProcessService("iptables -S", output)).IsEnabled());
    }

    /// <summary>
    /// Each firewall is tried with both a Win32Exception with code 2 and an
    /// InvalidOperationException thrown from its command.
    /// </summary>
    public static TheoryData<string, Exception> Failures() => new()
    {
        { "ufw", new Win32Exception(2) },
        { "ufw", new InvalidOperationException("exit 1") },
        { "firewalld", new Win32Exception(2) },
        { "firewalld", new InvalidOperationException("exit 1") },
        { "iptables", new Win32Exception(2) },
        { "iptables", new InvalidOperationException("exit 1") },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void MissingOrFailingToolCountsAsOff(string firewall, Exception error)
    {
        IFirewall check = firewall switch
        {
            "ufw" => new Ufw(new FakeProcessService("ufw status", null, error)),
            "firewalld" => new Firewalld(new FakeProcessService("firewall-cmd --state", null, error)),
            _ => new Iptables(new FakeProcessService("iptables -S", null, error)),
        };

        Assert.False(check.IsEnabled());
    }
}
