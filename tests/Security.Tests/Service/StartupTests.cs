/*
 * Drives a running service from outside, using curl requests and a child process. The tests check
 * the CORS answers on the liveness path, the preflight answers including private-network access,
 * and that launching as a non-root user fails. The shared fixture supplies the URLs and a curl
 * helper that returns the status code and the response head text the assertions search.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Threading;
using Xunit;

namespace Security.Tests.Service;

/// <summary>Issue 3: the service starts, answers /alive and preflights, and refuses to run unprivileged.</summary>
[Collection(RunningService.Name)]
[SupportedOSPlatform("linux")]
public class StartupTests(ServiceFixture fixture)
{
    [Theory]
    [InlineData(false, "https://app.melmerex.com", 204)]
    [InlineData(true, "https://app.melmerex.com", 204)]
    [InlineData(false, "https://app.melmerex.com.example", 403)]
    public async Task Alive_answers_the_melmerex_origin_only(bool https, string origin, int expected)
    {
        // The third origin only extends the allowed host as a prefix, so it must get 403 and no
        // CORS headers at all.
        var (status, head) = await ServiceFixture.Curl("-H", "Origin: " + origin, fixture.Url("/alive", https));

        Assert.Equal(expected, status);
        // Header names are matched case-insensitively here, while the preflight checks below are
        // case-sensitive.
        Assert.Equal(expected == 204, head.Contains("Access-Control-Allow-Origin: " + origin, StringComparison.OrdinalIgnoreCase));
        Assert.Equal(expected == 204, head.Contains("Access-Control-Allow-Methods: GET, POST, OPTIONS", StringComparison.OrdinalIgnoreCase));
    }

    [Theory]
    [InlineData("/report", true)]
    [InlineData("/register", true)]
    [InlineData("/register", false)]
    public async Task Preflight_answers_204_and_allows_private_network_when_asked(string path, bool askPrivateNetwork)
    {
        var (status, head) = await ServiceFixture.Curl("-X", "OPTIONS", "-H", ServiceFixture.Origin,
            "-H", "Access-Control-Request-Private-Network: " + (askPrivateNetwork ? "true" : "false"), fixture.Url(path));

        Assert.Equal(204, status);
        Assert.Contains("Access-Control-Allow-Headers: x-xsrftoken, content-type", head);
        // When the request header says false, the allow header must be absent entirely, not merely
        // false.
        Assert.Equal(askPrivateNetwork, head.Contains("Access-Control-Allow-Private-Network: true"));
    }

    [Fact]
    public async Task Started_by_a_user_who_is_not_root_it_exits_1()
    {
        // The output folder may not be readable by nobody: run a copy from a world-readable folder.
        var dir = Directory.CreateTempSubdirectory("e2e-nobody-").FullName;
        try
        {
            // 0b111_101_101 is mode 755, so uid 65534 can enter and list the folder; each copied
            // file gets 644 so it is readable.
            File.SetUnixFileMode(dir, (UnixFileMode)0b111_101_101);
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                var copy = Path.Combine(dir, Path.GetFileName(file));
                File.Copy(file, copy);
                File.SetUnixFileMode(copy, (UnixFileMode)0b110_100_100);
            }
            var start = new ProcessStartInfo("setpriv") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir };
            // setpriv sets real and effective uid and gid to 65534 and drops supplementary groups
            // before dotnet runs the copied assembly.
            foreach (var arg in new[] { "--reuid=65534", "--regid=65534", "--clear-groups", "dotnet", Path.Combine(dir, "LanteLor.dll") })
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            // Both streams start draining before the wait, so a full pipe buffer cannot stall the
            // child.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            // After 60 seconds the whole process tree is killed rather than waiting forever.
            try { await process.WaitForExitAsync(new CancellationTokenSource(60000).Token); }
            catch (OperationCanceledException) { process.Kill(true); }

            Assert.Contains("Error: must be run as root", await stderr);
            // No binding message shows the check ran before the server started listening.
            Assert.DoesNotContain("Binding to", await stdout);
            Assert.Equal(1, process.ExitCode);
        }
        finally
        {
            // The recursive delete runs even when an assertion fails.
            Directory.Delete(dir, true);
        }
    }
}
