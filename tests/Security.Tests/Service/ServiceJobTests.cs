/*
 * Drives the running service from outside with curl, as a browser page would, and checks what the
 * fixture's EndpointHealth server logged. The covered cases are reports by GET link and by JSON
 * POST, registration, refused registration, the Wi-Fi fingerprint that appears after the first
 * scan, and bad input. Each test sends a fresh txid or path as its token, so that Arrival and Find
 * can pick its request out of the shared log.
 */
using System.Text.Json.Nodes;
using ObmeLia.Utilities.Services;
using ObmeLia.WiFi;
using Xunit;

namespace Security.Tests.Service;

/// <summary>Issue 4: the service's jobs end to end; what the stand-in prints is the evidence.</summary>
[Collection(RunningService.Name)]
public class ServiceJobTests(ServiceFixture fixture)
{
    [Fact]
    public async Task Report_by_link_posts_this_machines_health()
    {
        var txid = Guid.NewGuid().ToString();
        var (status, _) = await ServiceFixture.Get(fixture.Url($"/report?txid={txid}&eh_service_url={fixture.StandInUrl("/report")}"));
        Assert.Equal(204, status);

        var (post, report) = await fixture.Arrival(txid);
        Assert.Contains("POST /report -> 200", post);
        // Each os-release line is split at its first '=' and the value has surrounding quotes
        // trimmed; for example VERSION_ID="12" yields 12.
        var osRelease = File.ReadAllLines("/etc/os-release").Where(l => l.Contains('='))
            .ToDictionary(l => l.Split('=')[0], l => l.Split('=', 2)[1].Trim('"'));
        var machineId = File.ReadAllText("/etc/machine-id").Trim();
        // device_id must be the machine-id's 32 hex digits in dashed, upper-case GUID form.
        Assert.Equal(Guid.ParseExact(machineId, "N").ToString().ToUpperInvariant(), (string)report["device_id"]);
        Assert.Equal(osRelease["ID"], (string)report["linux_distro"]);
        Assert.Equal(osRelease["VERSION_ID"], (string)report["os_version"]);
        Assert.Equal(Environment.MachineName, (string)report["device_name"]);
        foreach (var flag in new[] { "is_password_set", "is_encryption_enabled", "is_firewall_enabled" })
            Assert.True(report[flag] is JsonValue value && value.TryGetValue<bool>(out _), flag);
        // The caller seen by the service is curl, which matches no known browser and so gets the
        // unknown_browser label.
        Assert.Equal("curl", (string)report["browser_process_name"]);
        Assert.Equal("unknown_browser", (string)report["browser_label"]);
        Assert.False(string.IsNullOrEmpty((string)report["browser_version"]));
    }

    [Fact]
    public async Task Report_by_json_posts_the_health_report()
    {
        var txid = Guid.NewGuid().ToString();
        var (status, _) = await ServiceFixture.Post(fixture.Url("/report"),
            new JsonObject { ["txid"] = txid, ["eh_service_url"] = fixture.StandInUrl("/report") }.ToJsonString());
        Assert.Equal(204, status);

        var (post, report) = await fixture.Arrival(txid);
        Assert.Contains("POST /report -> 200", post);
        Assert.Equal("curl", (string)report["browser_process_name"]);
    }

    [Fact]
    public async Task Registration_is_signed_and_verified()
    {
        var (akey, ukey, compkey, txid) = await Register("/register");

        var (post, _) = await fixture.Arrival(txid);
        // The EndpointHealth server must accept the registration, and the user's private key file,
        // named by both keys, must exist in the service's key directory.
        Assert.Contains($"POST /register -> 200 registration accepted, keys remembered for compkey {compkey}", post);
        Assert.True(File.Exists(Path.Combine(ServiceFixture.KeyDir, $"privatekey-{akey}-{ukey}")));
    }

    [Fact]
    public async Task Refused_registration_removes_the_users_key_files()
    {
        // A /refuse/ path makes the EndpointHealth server answer 404, and the fresh GUID in the
        // path lets the path itself serve as the Arrival token.
        var path = "/refuse/" + Guid.NewGuid();
        var (akey, ukey, _, _) = await Register(path);

        var (post, _) = await fixture.Arrival(path);
        Assert.Contains($"POST {path} -> 404", post);
        var userKeys = new[] { $"privatekey-{akey}-{ukey}", $"publickey-{akey}-{ukey}" }.Select(n => Path.Combine(ServiceFixture.KeyDir, n));
        // /register returned 204 before the refusal was handled, so the files may still exist; the
        // loop waits up to 15 seconds for both to vanish.
        for (var deadline = DateTime.UtcNow.AddSeconds(15); userKeys.Any(File.Exists) && DateTime.UtcNow < deadline;)
            await Task.Delay(100);
        Assert.DoesNotContain(userKeys, File.Exists);
        // The registration did make keys: the computer's stay.
        Assert.True(File.Exists(Path.Combine(ServiceFixture.KeyDir, $"privatekey-{akey}")));
    }

    [Fact]
    public async Task After_the_first_WiFi_scan_reports_carry_the_salted_fingerprint()
    {
        // Waits until 31 seconds after ServiceStarted, then requests a report once a second for up
        // to 30 seconds until one carries a non-empty wifi_fingerprint.
        var wait = fixture.ServiceStarted.AddSeconds(31) - DateTime.UtcNow;
        if (wait > TimeSpan.Zero) await Task.Delay(wait);
        JsonArray fingerprint = null;
        for (var deadline = DateTime.UtcNow.AddSeconds(30); (fingerprint?.Count ?? 0) == 0 && DateTime.UtcNow < deadline; await Task.Delay(1000))
        {
            var txid = Guid.NewGuid().ToString();
            Assert.Equal(204, (await ServiceFixture.Get(fixture.Url($"/report?txid={txid}&eh_service_url={fixture.StandInUrl("/report")}"))).Status);
            fingerprint = (await fixture.Arrival(txid)).Json["wifi_fingerprint"] as JsonArray;
        }

        // The networks file, hashed with the salt stored for the calling user (curl's owner, root).
        var networks = File.ReadAllLines(fixture.NetworksFile).Select(l => l.Split(' ', 3))
            .Select(f => new WiFiNetwork(f[0].ToUpperInvariant(), f[2], double.Parse(f[1])));
        // The expected value is computed with the real WiFiService from the upper-cased BSSIDs. A
        // report without a fingerprint compares as empty, so it fails unless the expected value is
        // empty too.
        var salt = new LocalDataService().GetLocalData(Environment.UserName).Salt;
        var expected = new WiFiService(new HashingService()).GenerateFingerprint(networks, salt);
        Assert.Equal(expected, fingerprint?.Select(h => (string)h) ?? []);
    }

    [Theory]
    [InlineData("GET", "/report?txid=not-a-guid-{0}&eh_service_url={1}")]
    [InlineData("GET", "/report?txid={0}&eh_service_url=https://127.0.0.1:{2}/report")]
    [InlineData("POST", "txid={0}&eh_service_url={1}")]
    public async Task Bad_input_answers_400_and_posts_nothing(string method, string input)
    {
        var token = Guid.NewGuid().ToString();
        var text = string.Format(input, token, fixture.StandInUrl("/report"), fixture.StandInPort);
        var (status, _) = method == "GET"
            ? await ServiceFixture.Get(fixture.Url(text))
            : await ServiceFixture.Post(fixture.Url("/report"), text);

        Assert.Equal(400, status);
        // Gives any report that was sent anyway two seconds to reach the log before Find looks for
        // the token.
        await Task.Delay(2000);
        Assert.Null(fixture.Find(token));
    }

    private async Task<(string Akey, string Ukey, string Compkey, string Txid)> Register(string path)
    {
        // Every key comes fresh from NewKey, so Dispose removes the key files this registration
        // leaves in KeyDir.
        var (akey, ukey, compkey, txid) = (fixture.NewKey("AK"), fixture.NewKey("UK"), fixture.NewKey("CK"), Guid.NewGuid().ToString());
        var body = new JsonObject
        {
            ["akey"] = akey, ["ukey"] = ukey, ["compkey"] = compkey, ["txid"] = txid, ["url"] = fixture.StandInUrl(path),
        };
        Assert.Equal(204, (await ServiceFixture.Post(fixture.Url("/register"), body.ToJsonString())).Status);
        return (akey, ukey, compkey, txid);
    }
}
