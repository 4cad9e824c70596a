/*
 * Runs library jobs in-process beside the fixture's running servers. The DI container is built by
 * invoking the service assembly's internal RegisterServices, with key storage moved into the
 * fixture's temporary directory. The reporter posts registrations and signed reports to the
 * fixture's EndpointHealth server, and that server's log lines, read through Arrival, confirm what
 * it accepted. The HttpServer test starts the library's server on its own ports with the service's
 * handler and calls it with curl.
 */
using System.Globalization;
using LanteLor;
using Microsoft.Extensions.DependencyInjection;
using ObmeLia.Communication;
using ObmeLia.Health;
using ObmeLia.Utilities;
using ObmeLia.Utilities.Services;
using Xunit;

namespace Security.Tests.Service;

/// <summary>
/// Issue 4, the library's jobs the service does not reach, run in-process against the stand-in,
/// wired as LanteLor wires them.
/// </summary>
[Collection(RunningService.Name)]
public class LibraryJobTests(ServiceFixture fixture)
{
    [Fact]
    public async Task Signed_report_after_registration_verifies_against_the_computer_key()
    {
        // The TPM seed path variable points into the temporary directory for this test only and is
        // restored in finally, since the variable is process-wide.
        var (seed, previousSeed) = (Path.Combine(fixture.TempDir, "tpm-seed"), Environment.GetEnvironmentVariable("TPM2LIB_STANDIN_SEED"));
        Environment.SetEnvironmentVariable("TPM2LIB_STANDIN_SEED", seed);
        try
        {
            using var services = Services(Path.Combine(fixture.TempDir, "keys"));
            var reporter = services.GetRequiredService<IDeviceHealthReporter>();
            var (akey, ukey, compkey) = (fixture.NewKey("AK"), fixture.NewKey("UK"), fixture.NewKey("CK"));

            // Registration must succeed first. Only then is the signed report accepted for the
            // compkey given here, which the server's log line names.
            var registered = await reporter.RegisterAndReportHealthData(new Uri(fixture.StandInUrl("/register")),
                new HealthCheckData(Guid.NewGuid().ToString()), akey, ukey, compkey, false);
            Assert.True(registered.Success);

            var txid = Guid.NewGuid().ToString();
            var signed = await reporter.SignAndReportHealthData(new Uri(fixture.StandInUrl("/signed")), new HealthCheckData(txid), akey, ukey);
            Assert.True(signed.Success);
            Assert.Contains($"POST /signed -> 200 signed report accepted for compkey {compkey}", (await fixture.Arrival(txid)).Post);

            // A refused signed report returns Success false and must leave the record's
            // ComputerKey unset.
            var refused = new HealthCheckData(Guid.NewGuid().ToString());
            Assert.False((await reporter.SignAndReportHealthData(new Uri(fixture.StandInUrl("/refuse/signed")), refused, akey, ukey)).Success);
            Assert.Null(refused.ComputerKey);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TPM2LIB_STANDIN_SEED", previousSeed);
        }
    }

    [Fact]
    public void Non_identifying_summary_of_a_record_without_agents_lists_none()
    {
        // The expected text has CRLF line breaks around the empty agent list.
        Assert.Contains("DHA Security Agents = [\r\n\r\n]", new HealthCheckData(Guid.NewGuid().ToString()).GetNonIdentifyingHealthCheckData());
    }

    [Fact]
    public async Task ObmeLia_HttpServer_serves_alive_and_report_with_LanteLors_handler()
    {
        using var services = Services(Path.Combine(fixture.TempDir, "keys"));
        // The server gets 20 consecutive candidate ports from a random start between 50000 and
        // 59999, and UsedPort tells which one it bound.
        var server = new HttpServer(new HttpHandler(services.GetRequiredService<IDeviceHealthReporter>()), "http://127.0.0.1",
            Enumerable.Range(50000 + Random.Shared.Next(10000), 20).ToList(), null,
            services.GetRequiredService<IConnectionService>(), services.GetRequiredService<IProcessService>(),
            services.GetRequiredService<IProcessInfoService>(), services.GetRequiredService<IBluetoothDataExchangeUtilities>());
        server.Start();
        try
        {
            var url = $"http://127.0.0.1:{server.UsedPort}";
            Assert.Equal(204, (await ServiceFixture.Get(url + "/alive")).Status);

            var txid = Guid.NewGuid().ToString();
            // The report GET answers 204 at once; the POST it triggers is awaited separately
            // through Arrival.
            Assert.Equal(204, (await ServiceFixture.Get($"{url}/report?txid={txid}&eh_service_url={fixture.StandInUrl("/report")}")).Status);
            Assert.Contains("POST /report -> 200", (await fixture.Arrival(txid)).Post);
        }
        finally
        {
            server.Stop();
        }
    }

    /// <summary>LanteLor's container (its internal RegisterServices), with the key files kept in keyDir.</summary>
    private static ServiceProvider Services(string keyDir)
    {
        // As LanteLor's Program: the HTTP client sends the current culture as Accept-Language.
        CultureInfo.CurrentCulture = new CultureInfo("en-US");
        var services = new ServiceCollection();
        // RegisterServices is reached by reflection because it is internal. The null-forgiving
        // operators mean a renamed type or method fails here with NullReferenceException.
        typeof(HttpHandler).Assembly.GetType("LanteLor.Extensions.ServiceCollectionExtensions")!
            .GetMethod("RegisterServices")!.Invoke(null, [services]);
        // Registered after RegisterServices, this singleton is the one GetRequiredService
        // resolves, so key files go to keyDir instead of the service's own key directory.
        services.AddSingleton<IKeyStorageService>(_ => new KeyStorageService(keyDir, new FilesystemService()));
        return services.BuildServiceProvider();
    }
}
