/*
 * Checks how WiFiService parses nmcli scan output and how it builds a fingerprint. For each of 100
 * indices, every network is hashed with SHA-256 under the salt, the hash is cut to a hex word, and
 * the minimum over the networks is kept. HashingService is the real one, except where a fake hash
 * isolates which networks are counted.
 */
using System.Security.Cryptography;
using System.Text;
using ObmeLia.Utilities.Services;
using ObmeLia.WiFi;
using Xunit;

namespace Security.Tests.ObmeLia;

public class WiFiServiceTests
{
    private static readonly WiFiNetwork Home = new("01:23:45:67:89:AB", "Home", -40);
    private static readonly WiFiNetwork Cafe = new("01:23:45:67:89:AC", "Cafe Wi-Fi", -70);

    [Fact]
    public async Task ScanReadsEachNetworkOnceFromNmcli()
    {
        // The first Home row is in use with signal 100, and the last row repeats its BSSID with
        // 98. The expected list keeps only the first entry per BSSID and keeps the space in Cafe
        // Wi-Fi. It also takes the SIGNAL column as NetworkRssiInDecibelMilliwatts.
        const string nmcli =
            "IN-USE  BSSID              SSID            MODE   CHAN  RATE        SIGNAL  BARS  SECURITY\n" +
            "*       01:23:45:67:89:AB  Home            Infra  1     130 Mbit/s  100     ▂▄▆█  WPA2 802.1X\n" +
            "        01:23:45:67:89:AC  Cafe Wi-Fi      Infra  6     54 Mbit/s   70      ▂▄▆_  WPA2\n" +
            "        01:23:45:67:89:AB  Home            Infra  1     130 Mbit/s  98      ▂▄▆█  WPA2 802.1X\n";
        var service = new WiFiService(new HashingService(), new FakeProcessService("nmcli dev wifi list --rescan yes", nmcli));

        var networks = await service.ScanForAvailableNetworks();

        Assert.Equal(new[] { ("01:23:45:67:89:AB", "Home", 100.0), ("01:23:45:67:89:AC", "Cafe Wi-Fi", 70.0) },
            networks.Select(n => (n.Bssid, n.Ssid, n.NetworkRssiInDecibelMilliwatts)));
    }

    [Fact]
    public void FingerprintIsSaltedMinHashOverNetworks()
    {
        var service = new WiFiService(new HashingService());

        var home = service.GenerateFingerprint([Home], "salt1").ToList();
        // Index i hashes the UTF-8 text i:salt:ssid:bssid, reads the first four bytes as a UInt32
        // in BitConverter's byte order, and prints it as eight lowercase hex digits.
        var expected = Enumerable.Range(0, 100).Select(i => BitConverter.ToUInt32(
            SHA256.HashData(Encoding.UTF8.GetBytes($"{i}:salt1:Home:01:23:45:67:89:AB")), 0).ToString("x8"));
        Assert.Equal(expected, home);
        Assert.NotEqual(home, service.GenerateFingerprint([Home], "salt2"));

        var cafe = service.GenerateFingerprint([Cafe], "salt1").ToList();
        // With two networks each index keeps the ordinally smaller string, which for fixed-width
        // lowercase hex is also the smaller number. Listing Cafe first must not change the result.
        Assert.Equal(home.Zip(cafe, (h, c) => string.CompareOrdinal(h, c) < 0 ? h : c),
            service.GenerateFingerprint([Cafe, Home], "salt1"));
    }

    [Theory]
    [InlineData(100, "00000001")]
    [InlineData(99, "00000000")]
    public void OnlyTheStrongest100NetworksCount(int strongCount, string expected)
    {
        // The fake hash gives 0 only for text of the weak network and 1 for every other, so an
        // index reads 00000000 exactly when the weak network is counted. With 100 strong networks
        // (RSSI -30 down to -39.9), the weak one at -90 is the 101st and drops out even though it
        // is listed first. With 99 strong networks it falls inside the 100.
        var service = new WiFiService(new FakeHashingService(text => text.Contains(":weak:") ? 0u : 1u));
        var networks = Enumerable.Range(0, strongCount).Select(i => new WiFiNetwork($"00:00:00:00:00:{i:X2}", $"net{i}", -30 - i / 10.0))
            .Prepend(new WiFiNetwork("00:00:00:00:01:00", "weak", -90));

        Assert.Equal(Enumerable.Repeat(expected, 100), service.GenerateFingerprint(networks, "salt"));
    }

    [Fact]
    public void MissingSaltIsRefused()
    {
        Assert.Throws<ArgumentException>(() => new WiFiService(new HashingService()).GenerateFingerprint([Home], ""));
    }

    [Fact]
    public void NoNetworksGiveNoFingerprint()
    {
        // An empty network list gives an empty sequence rather than 100 values.
        Assert.Empty(new WiFiService(new HashingService()).GenerateFingerprint([], "salt"));
    }
}
