/*
 * Sets the culture, requires root, then builds and runs the ASP.NET Core host. The host has the
 * registered services, a WiFi scanner background worker, controllers and JSON configuration, and
 * logs through Common.Logging. Kestrel listens on localhost, on the first free port from an HTTPS
 * range and the first free port from an HTTP range. Any exception escaping startup is logged and
 * ends the process with exit code 1.
 */
using LanteLor.Exceptions;
using LanteLor.Extensions;
using LanteLor.Models;
using LanteLor.Workers;
using ObmeLia.Configuration;
using ObmeLia.Extensions;
using ObmeLia.Logging;
using ObmeLia.WiFi;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using Common.Logging;
using Common.Logging.Configuration;

namespace LanteLor;

public class Program
{
    static ILog logger = LogManager.GetLogger<Program>();

    /// <summary>
    /// Order matters: the root check runs before configuration is loaded or ports are opened. A
    /// PortUnavailableException or an exception thrown by app.Run lands in the catch below.
    /// </summary>
    public static void Main(string[] args)
    {
        try
        {
            SetDefaultCulture();
            EnsureRoot();
            StartupApp();
        }
        catch(Exception ex)
        {
            logger.Error("A fatal error occurred. Exiting...", ex);
            Environment.Exit(1);
        }
    }

    private static void StartupApp()
    {
        // Passed as a command-line style setting so configuration files are not watched for
        // changes.
        var builderArgs = new[] { "hostBuilder:reloadConfigOnChange=false" };
        var builder = WebApplication.CreateBuilder(builderArgs);
        builder.Services.RegisterServices();
        builder.Services.AddHostedService<WiFiScannerWorker>();

        // Add services to the container.
        builder.Services.AddControllers();

        // Learn more about configuring Swagger/OpenAPI at https://aka.ms/aspnetcore/swashbuckle
        builder.Services.AddEndpointsApiExplorer();


        // Configuration
        builder.Configuration.SetBasePath(AppContext.BaseDirectory);
        // Added without the optional flag, so a missing appsettings.json throws and ends in the
        // fatal handler in Main.
        builder.Configuration.AddJsonFile("appsettings.json");

        //    Logging
        builder.Logging.ClearProviders();
        // With the Microsoft providers cleared, logging is configured only through Common.Logging
        // from the "LogConfiguration" section.
        var logConfig = new LogConfiguration();
        builder.Configuration.GetSection("LogConfiguration").Bind(logConfig);
        LogManager.Configure(logConfig);

        // Configure KestrelServer to listen on desired ports
        builder.WebHost.ConfigureKestrel(ko =>
        {
            ko.ConfigureHttpsDefaults(ho =>
            {
                // Every HTTPS endpoint on this server negotiates TLS 1.2 only.
                ho.SslProtocols = SslProtocols.Tls12;
            });

            var httpsPort = GetFirstAvailablePort(Constants.HttpsListenerPortRange);
            logger.Info($"Binding to https port {httpsPort}");
            try
            {
                ko.ListenLocalhost(httpsPort, lo =>
                {
                    // The certificate is read from a file path. A CryptographicException while
                    // loading it is logged, and the process exits with code 1.
                    lo.UseHttps(Constants.Linux.Http.CertificatePath);
                });
            }
            catch (CryptographicException ex)
            {
                logger.Error("Error loading HTTPS certificate", ex);
                Environment.Exit(1);
            }
            
            // Chosen after the HTTPS port, from its own range; both endpoints accept only loopback
            // connections.
            var httpPort = GetFirstAvailablePort(Constants.HttpListenerPortRange);
            logger.Info($"Binding to http port {httpPort}");
            ko.ListenLocalhost(httpPort);
        });

        // Add middleware
        var app = builder.Build();
        // Registered before UseAuthorization and MapControllers, so both middlewares run on every
        // request before it is routed to a controller.
        AddMiddleware(app);

        // Configure routes
        app.UseAuthorization();      // Authentication before...
        app.MapControllers();        // any routes to be mapped

        // Handle SIGTERM
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            logger.Info("Stopping WebServer");
        });

        logger.Info("Starting WebServer");
        app.Run();
    }

    /// <summary>
    /// Tries each port in list order by starting a TcpListener on 127.0.0.1. The finally block
    /// stops the listener even on success, so the port is released before it is returned. A port
    /// that fails to open is logged and the next one is tried. For example, with [A, B, C] and A in
    /// use, B is returned. If none open, PortUnavailableException names the first and last entries;
    /// an empty list makes First() throw InvalidOperationException instead.
    /// </summary>
    private static int GetFirstAvailablePort(IList<int> portRange)
    {
        foreach (var port in portRange)
        {
            TcpListener? tcpListener = null;
            try
            {
                tcpListener = new TcpListener(System.Net.IPAddress.Parse("127.0.0.1"), port);
                tcpListener.Start();

                return port;
            }
            catch (Exception ex)
            {
                logger.Error($"Unable to open port {port}", ex);
            }
            finally
            {
                tcpListener?.Stop();
            }
        }

        throw new PortUnavailableException($"No ports available for binding in range {portRange.First()} - {portRange.Last()}");
    }

    private static void AddMiddleware(WebApplication webApp)
    {
        // Add middleware to log inbound connections
        webApp.Use(async (context, next) =>
        {
            // Logs the method and full URL of every request, and registers a second debug entry to
            // run after the response has been sent.
            logger.Debug($"Processing http request ({context.Request.Method}) [{context.Request.GetEncodedUrl()}]");
        
            context.Response.OnCompleted(() =>
            {
                logger.Debug("Closing connection");
                return Task.CompletedTask;
            });
        
            await next.Invoke();
        });
        
        // Middle-ware to remove sync-io
        webApp.Use((context, next) =>
        {
            // Makes the request body seekable; AspRequestAdapter.LoadBody sets Body.Position to 0
            // before and after copying, which depends on this.
            context.Request.EnableBuffering();
            return next.Invoke();
        });
    }

    private static void SetDefaultCulture()
    {
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("en-US");
    }

    /// <summary>
    /// Ensure we were run with elevated privileges
    /// </summary>
    private static void EnsureRoot()
    {
        // On failure it writes to standard error, not the logger, because LogManager.Configure has
        // not run yet, and exits with code 1.
        if (!System.PlatformDetection.IsSuperUser)
        {
            Console.Error.WriteLine("Error: must be run as root");
            Environment.Exit(1);
        }
    }
}
