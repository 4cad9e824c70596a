/*
 * Starts the EndpointHealth server and the service as child dotnet processes and collects each
 * one's stdout and stderr into a locked list of lines. It then gives the tests URLs, curl helpers
 * and searches over those logs. The constructor runs in a strict order: pick a free port, start
 * the EndpointHealth server and wait for its listening line, then start the service with stubbed
 * commands, read its two bound ports from its log and poll /alive. Any failure disposes whatever
 * was started and rethrows.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace Security.Tests.Service;

/// <summary>
/// Starts the endpoint-health stand-in and LanteLor from their dlls beside the tests, as the README
/// starts them, collects what both print, and kills both at the end.
/// </summary>
public sealed class ServiceFixture : IDisposable
{
    public const string Origin = "Origin: https://app.melmerex.com";
    /// <summary>
    /// This is the service's real key directory, shared with other runs, so Dispose removes only
    /// the files this run created there.
    /// </summary>
    public const string KeyDir = "/etc/opt/valnovan/devicehealth/keys";

    /// <summary>
    /// Computed once when the type initializes; if no Security.slnx is found, the error surfaces as
    /// a TypeInitializationException.
    /// </summary>
    public static readonly string Root = FindRoot();

    public readonly string TempDir = Directory.CreateTempSubdirectory("e2e-").FullName;
    public readonly string NetworksFile;
    public readonly int StandInPort;
    public readonly int HttpPort;
    public readonly int HttpsPort;
    /// <summary>
    /// UTC time taken just before the service process starts; the Wi-Fi test counts from it to wait
    /// for the first scan.
    /// </summary>
    public readonly DateTime ServiceStarted;

    private readonly List<string> standInLines = new();
    private readonly List<string> serviceLines = new();
    private readonly List<string> akeys = new();
    private readonly Process standIn;
    private readonly Process service;

    public ServiceFixture()
    {
        try
        {
            NetworksFile = Path.Combine(TempDir, "networks.txt");
            // Each line is BSSID, signal and SSID separated by single spaces; the SSID comes last
            // so it may itself contain spaces.
            File.WriteAllText(NetworksFile, "01:23:45:67:89:AB 100 Home Wi-Fi\naa:bb:cc:dd:ee:01 42 Office Guest\n");

            // Binding port 0 lets the OS pick a free port. The port is released when the listener
            // is disposed and then handed to the EndpointHealth server.
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                StandInPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            }
            standIn = Start("EndpointHealth.dll", new(), standInLines,
                            "--port", StandInPort.ToString(), "--cadir", Path.Combine(Root, "stubs", "ca"));
            WaitLine(standInLines, "listening on", 60);

            ServiceStarted = DateTime.UtcNow;
            // PATH puts stubs/bin first, so commands the service runs resolve to those scripts,
            // and NMCLI_NETWORKS_FILE names the network list written above.
            service = Start("LanteLor.dll", new()
            {
                ["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"),
                ["NMCLI_NETWORKS_FILE"] = NetworksFile,
            }, serviceLines);
            // The HTTPS port is read before the HTTP port, each from a log line; each wait gives
            // up after 60 seconds and reports the last 30 lines.
            HttpsPort = int.Parse(WaitLine(serviceLines, @"Binding to https port (\d+)", 60));
            HttpPort = int.Parse(WaitLine(serviceLines, @"Binding to http port (\d+)", 60));
            // Each /alive request is awaited synchronously, and the loop retries every 200 ms
            // until the answer is 204 or 60 seconds have passed.
            for (var deadline = DateTime.UtcNow.AddSeconds(60); Get(Url("/alive")).Result.Status != 204;)
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("LanteLor does not answer /alive\n" + Tail(serviceLines));
                Thread.Sleep(200);
            }
        }
        catch
        {
            // A throwing constructor leaves no instance for anyone to dispose, so cleanup runs
            // here, where Dispose copes with processes that were never started.
            Dispose();
            throw;
        }
    }

    public string Url(string path, bool https = false) => https ? $"https://127.0.0.1:{HttpsPort}{path}" : $"http://127.0.0.1:{HttpPort}{path}";

    public string StandInUrl(string path) => $"https://dev.endpointhealth.devicevendor.example:{StandInPort}{path}";

    /// <summary>20 upper-case hex digits, fresh for each run; key files made with it are removed at the end.</summary>
    public string NewKey(string prefix)
    {
        // Nine random bytes give 18 hex digits, so a two-letter prefix makes 20 characters. The
        // key is recorded so that Dispose deletes every KeyDir file whose name contains it.
        var key = prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(9));
        lock (akeys) akeys.Add(key);
        return key;
    }

    /// <summary>Calls like a browser page would, over IPv4, so the service finds the calling process.</summary>
    public static async Task<(int Status, string Head)> Curl(params string[] args)
    {
        // -k accepts the servers' certificates without verifying them, -i puts the status line and
        // headers into the output, and --max-time caps each request at 20 seconds.
        var start = new ProcessStartInfo("curl") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { "-s", "-k", "-i", "--max-time", "20" }.Concat(args)) start.ArgumentList.Add(arg);
        using var curl = Process.Start(start)!;
        var output = await curl.StandardOutput.ReadToEndAsync();
        // A curl still running after 30 seconds makes this throw OperationCanceledException.
        await curl.WaitForExitAsync(new CancellationTokenSource(30000).Token);
        // The status comes from the first line, so HTTP/1.1 204 gives 204. Output with no status
        // line, as when the connection fails, gives 0. Head holds the whole output, body included.
        var status = Regex.Match(output, @"^HTTP/\S+ (\d+)");
        return (status.Success ? int.Parse(status.Groups[1].Value) : 0, output);
    }

    /// <summary>A GET from the melmerex page, with extra request headers.</summary>
    public static Task<(int Status, string Head)> Get(string url, params string[] headers) =>
        Curl(headers.Prepend(Origin).SelectMany(h => new[] { "-H", h }).Append(url).ToArray());

    /// <summary>A POST of a JSON body from the melmerex page.</summary>
    public static Task<(int Status, string Head)> Post(string url, string body) =>
        Curl("-H", Origin, "-H", "Content-Type: application/json", "--data-binary", body, url);

    /// <summary>
    /// Waits for a request at the stand-in whose path, body or decoded payload holds token; gives
    /// its "POST path -> status verdict" line and that JSON.
    /// </summary>
    public async Task<(string Post, JsonObject Json)> Arrival(string token, int seconds = 20)
    {
        // Polls Find every 100 ms; on timeout the message carries the last lines of both logs.
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; await Task.Delay(100))
        {
            if (Find(token) is { } found) return found;
        }
        throw new TimeoutException($"Nothing with {token} arrived at the stand-in\n{Tail(standInLines)}\n{Tail(serviceLines)}");
    }

    /// <summary>
    /// Walks the EndpointHealth log in order, remembering the latest POST line. The first body or
    /// payload line after it counts when the token is in that POST line, as a path, or in the body
    /// line itself. Other lines do not reset the remembered POST. Returns null while nothing
    /// matches; the lock is the same one the output handler takes.
    /// </summary>
    public (string Post, JsonObject Json)? Find(string token)
    {
        lock (standInLines)
        {
            string post = null;
            foreach (var line in standInLines)
            {
                if (line.Contains(" POST ")) post = line;
                else if (post != null && (post.Contains(token) || line.Contains(token)) && Regex.Match(line, @"^  (body|payload): (.*)$") is { Success: true } m)
                    return (post, JsonNode.Parse(m.Groups[2].Value)!.AsObject());
            }
            return null;
        }
    }

    public void Dispose()
    {
        // The service is killed before the EndpointHealth server, each with its whole process
        // tree. A process that never started or has already exited raises
        // InvalidOperationException, which is ignored.
        foreach (var process in new[] { service, standIn })
        {
            try { process?.Kill(true); process?.WaitForExit(5000); } catch (InvalidOperationException) { }
        }
        // Only files whose names contain a key from this run are deleted; everything else in the
        // shared KeyDir stays.
        lock (akeys)
            foreach (var file in Directory.Exists(KeyDir) ? Directory.GetFiles(KeyDir) : [])
                if (akeys.Any(file.Contains)) File.Delete(file);
        Directory.Delete(TempDir, true);
    }

    private Process Start(string dll, Dictionary<string, string> env, List<string> lines, params string[] args)
    {
        // Each dll runs under dotnet from the test output directory with TempDir as working
        // directory; env entries override the variables inherited from the test process.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = TempDir };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in env) start.Environment[name] = value;
        var process = new Process { StartInfo = start };
        // stdout and stderr feed the same list under the same lock that Find, WaitLine and Tail
        // take. A null Data marks the end of a stream and is skipped.
        DataReceivedEventHandler collect = (_, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Rescans every collected line each 100 ms, so a line printed before the call still counts.
    /// Returns the last group: the captured port for the binding patterns, or the whole match when
    /// the pattern has no group.
    /// </summary>
    private static string WaitLine(List<string> lines, string pattern, int seconds)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < deadline; Thread.Sleep(100))
        {
            lock (lines)
                foreach (var line in lines)
                    if (Regex.Match(line, pattern) is { Success: true } m) return m.Groups[^1].Value;
        }
        throw new TimeoutException($"No line matching '{pattern}'\n{Tail(lines)}");
    }

    private static string Tail(List<string> lines)
    {
        lock (lines) return string.Join("\n", lines.TakeLast(30));
    }

    /// <summary>Above the test's base directory, or above this source file when built elsewhere (--artifacts-path).</summary>
    private static string FindRoot([CallerFilePath] string source = "")
    {
        // The test's base directory is tried first. The caller's source path, filled in at compile
        // time, covers builds whose output lies outside the repository.
        foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source) })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "Security.slnx"))) return dir.FullName;
        throw new DirectoryNotFoundException("No Security.slnx above " + AppContext.BaseDirectory);
    }
}
