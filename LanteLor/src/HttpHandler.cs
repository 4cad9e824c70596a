/*
 * Turns URI-encoded commands into device health checks that run in the background. HandleUri has
 * CommandParser.ParseUriString turn the URI into a command and passes any command it gets to
 * HandleCommand. HandleCommand recognises health-report and registration commands. For each, it
 * starts a thread-pool task that runs a health check through the injected reporter, then either
 * reports the result to a service URI or registers and reports it. Both branches return true as
 * soon as the task is queued, so the result means "accepted", not "completed"; failures inside the
 * task are only logged.
 */
using ObmeLia.Command;
using ObmeLia.Communication;
using ObmeLia.Logging;
using ObmeLia.Health;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanteLor;

using Common.Logging;
using System;

public class HttpHandler : IUriHandler
{
    private static ILog logger = LogManager.GetLogger<HttpHandler>();

    /// <summary>
    /// Builds a new one-element list on every access, holding only the health-report action name.
    /// </summary>
    public static List<string> AllActions => new() { CommandParser.HealthReportAction };

    /// <summary>
    /// The one collaborator for both running the check and delivering its result; both command
    /// branches use it.
    /// </summary>
    private readonly IDeviceHealthReporter DeviceHealthReporter;

    public HttpHandler(IDeviceHealthReporter deviceHealthReporter)
    {
        DeviceHealthReporter = deviceHealthReporter;
    }

    /// <summary>
    /// The returned task is already completed. It holds false for a null command or an unrecognised
    /// command type, and true once background work has been queued; the outcome of that work never
    /// reaches the caller.
    /// </summary>
    public Task<bool> HandleCommand(ICommand command)
    {
        if (null == command)
        {
            logger.Error("HandleCommand received a null command");
            return Task.FromResult(false);
        }

        if (command is HealthReportCommand healthReportCommand)
        {
            // Fire-and-forget: the task is not awaited; a failure is only logged, as in the register
            // branch.
            Task.Run(async () =>
            {
                // The null-conditional keeps txid null when the command has no transaction ID; it
                // is passed as is to both the check and the report data.
                var txid = healthReportCommand.TransactionID?.ToString();
                var browserLabel = healthReportCommand.BrowserLabel;
                var browserProcessName = healthReportCommand.BrowserProcessName;
                var browserVersion = healthReportCommand.BrowserVersion;
                var browserProcessOwner = healthReportCommand.BrowserProcessOwner;
                var browserFilename = healthReportCommand.BrowserFilename;
                var httpOrigin = healthReportCommand.HttpOrigin;
                // Unlike the registration branch, the scheme, browser filename and process owner
                // come from the command; the desktop session key is always null here.
                var healthCheckResult = await DeviceHealthReporter.PerformHealthCheck(
                            txid,
                            false,
                            healthReportCommand.CommunicationScheme,
                            httpOrigin,
                            browserFilename,
                            browserProcessOwner,
                            desktopSessionKey: null,
                            false);
                // HealthCheckData takes label, version and then process name, which is not the
                // order the locals were read in.
                var healthCheckData = new HealthCheckData(
                                      txid,
                                      browserLabel,
                                      browserVersion,
                                      browserProcessName,
                                      healthCheckResult);

                var serviceUri = healthReportCommand.ServiceUri;
                // Reporting starts only after the awaited check has finished, so the report always
                // carries a completed result.
                await DeviceHealthReporter.ReportHealthData(serviceUri, healthCheckData);
            }).ContinueWith(t => logger.Error("An unknown error occurred while reporting health", t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            // Returned before the queued task has done anything.
            return Task.FromResult(true);
        }

        if (command is RegisterCommand registerCommand)
        {
            // This branch catches its own exceptions instead of attaching a fault continuation, so
            // the logged message can name the account and user keys.
            Task.Run(async () =>
            {
                try
                {
                    logger.Debug("performing registration health check");
                    var txid = registerCommand.TransactionId.ToString();
                    // Registration always checks over HTTP and has no browser filename or process
                    // owner to pass.
                    var healthCheckResult = await DeviceHealthReporter.PerformHealthCheck(txid,
                                                                                    false,
                                                                                    CommunicationScheme.Http,
                                                                                    registerCommand.HttpOrigin,
                                                                                    browserFilename: null,
                                                                                    browserProcessOwner: null,
                                                                                    desktopSessionKey: null,
                                                                                    false);
                    var healthCheckData = new HealthCheckData(
                                          txid,
                                          registerCommand.BrowserLabel,
                                          registerCommand.BrowserVersion,
                                          registerCommand.BrowserProcessName,
                                          healthCheckResult);
                    // Sends the check result with the account, user and computer keys, plus the
                    // flag saying whether the computer public key is missing.
                    await DeviceHealthReporter.RegisterAndReportHealthData(
                                            registerCommand.Url,
                                            healthCheckData,
                                            registerCommand.AccountKey,
                                            registerCommand.UserKey,
                                            registerCommand.ComputerKey,
                                            registerCommand.IsComputerPublicKeyMissing);
                }
                catch (Exception ex)
                {
                    // Both keys go through LoggingUtilities.Redact before they are put into the
                    // message.
                    logger.Error($"An unknown error occurred while registering {LoggingUtilities.Redact(registerCommand.AccountKey)}:{LoggingUtilities.Redact(registerCommand.UserKey)}", ex);
                }
            });
            // As in the health-report branch, true only means the work was queued.
            return Task.FromResult(true);
        }
        // Reached by any non-null command that is neither of the two handled types.
        logger.Error("Unsupported command type");
        return Task.FromResult(false);
    }

    /// <summary>
    /// Parses uri and handles resulting command
    /// </summary>
    /// <param name="uri">URI</param>
    /// <returns>True if command was successfully handled; otherwise, false.</returns>
    public Task<bool> HandleUri(Uri uri, Dictionary<string, string> additionalParams = null)
    {
        // Stays true unless parsing yields null or throws.
        bool isHandled = true;

        logger.Debug($"processing uri string: {uri}");
        try
        {
            var command = CommandParser.ParseUriString(uri, additionalParams);

            if (null != command)
            {
                // The result of HandleCommand is not read, so isHandled reflects only whether
                // parsing produced a command.
                HandleCommand(command);
            }
            else
            {
                // The URI host is logged as the unrecognised command name.
                logger.Warn($"Command type not handled: {uri.Host}");
                isHandled = false;
            }
        }
        catch (Exception ex)
        {
            // A parse exception becomes a false result instead of a faulted task.
            logger.Error("exception encountered while handling uri arguments", ex);
            isHandled = false;
        }

        return Task.FromResult(isHandled);
    }
}
