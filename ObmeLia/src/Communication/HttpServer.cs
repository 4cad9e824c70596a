/*
 * Serves a fixed set of local HTTP routes on the first port from a candidate list that can be
 * bound, and picks a handler by the first path segment and the method. The constructor builds the
 * route table. Start binds one HttpListener with one prefix per route and starts Serve, which
 * passes each accepted context to ListenerCallback. The callback runs the matched handler's route
 * option enforcements before its GET or POST method, turns HttpListenerException codes into
 * response statuses, and always closes the response. Stop clears the loop flag and stops the
 * shared listener.
 */
using System.Net.Http;
using ObmeLia.Communication.Handlers;
using ObmeLia.Communication.RouteOptions;
using Common.Logging;
using ObmeLia.Extensions;
using ObmeLia.Utilities.Services;
using ObmeLia.Utilities.Services.Certificates;
using ObmeLia.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using ObmeLia.Utilities;

namespace ObmeLia.Communication;

public class HttpServer
{
    /// <summary>
    /// Each entry pairs a first path segment with one HTTP method, so a name can appear twice, as
    /// "report" does for GET and POST.
    /// </summary>
    private readonly List<HttpRoute> Routes;
    private bool continueServing;
    private static readonly ILog logger = LogManager.GetLogger<HttpServer>();
    /// <summary>
    /// Stays 0 until a bind succeeds; Start uses 0 to detect that every candidate port failed.
    /// </summary>
    public int UsedPort { get; private set; }
    private HttpListener listener;
    private string host;
    private readonly IAuthenticodeCertificateService authenticodeCertificateService;
    private readonly IConnectionService connectionService;
    private readonly IProcessService processService;
    private readonly IProcessInfoService processInfoService;
    private IList<int> attemptPortRange;
    private CancellationToken cancellationToken;

    /// <summary>
    /// Validates host, ports and handler before building routes; every handler shares the same
    /// IUriHandler. The Bluetooth route is added only when the admin setting allows it, and the
    /// wildcard check runs afterwards so it covers that route too.
    /// </summary>
    public HttpServer(
        IUriHandler handler,
        string host,
        IList<int> attemptPortRange,
        IAuthenticodeCertificateService authenticodeCertificateService,
        IConnectionService connectionService,
        IProcessService processService,
        IProcessInfoService processInfoService,
        IBluetoothDataExchangeUtilities bluetoothDataExchangeUtilities)
    {
        if (string.IsNullOrEmpty(host))
        {
            throw new ArgumentException("HttpServer needs a host to bind to");
        }
        if (attemptPortRange == null || attemptPortRange.Count() == 0)
        {
            throw new ArgumentException("HttpServer requires at least 1 port to listen on");
        }
        if (handler == null)
        {
            throw new ArgumentException("HttpServer requires a handler");
        }
        this.host = host;
        this.attemptPortRange = attemptPortRange;
        Routes =
        [
            new HttpRoute { RouteName = "alive", Handler = new AliveHandler(), HttpMethod = "GET" },
            new HttpRoute { RouteName = "report", Handler = new ReportHandler(handler, connectionService, processInfoService, processService), HttpMethod = "GET" },
            new HttpRoute { RouteName = "report", Handler = new SecureReportHandler(handler, connectionService, processInfoService, processService), HttpMethod = "POST" },
            new HttpRoute { RouteName = "status", Handler = new StatusHandler(handler), HttpMethod = "GET" },
            new HttpRoute { RouteName = "feature", Handler = new FeatureHandler(handler, null), HttpMethod = "GET" },
            new HttpRoute { RouteName = "close", Handler = new CloseAppHandler(handler), HttpMethod = "POST" },
            new HttpRoute { RouteName = "notify_update", Handler= new NotifyUpdateHandler(handler), HttpMethod = "POST" },
            new HttpRoute { RouteName = "register", Handler = new RegisterHandler(handler, connectionService, processInfoService, processService), HttpMethod = "POST" },
        ];

        if (bluetoothDataExchangeUtilities.IsBluetoothDataExchangeEnabledByAdmin())
        {
            var bluetoothRoute = new HttpRoute { RouteName = "bluetooth-advertisement", Handler = new BluetoothAdvertisementHandler(handler), HttpMethod = "POST" };
            Routes.Add(bluetoothRoute);
        }

        if (Routes.Count(p => p.RouteName.Contains("*")) > 0)
        {
            throw new ArgumentException("Wildcard route listeners are not allowed for your security");
        }
        this.authenticodeCertificateService = authenticodeCertificateService;
        this.connectionService = connectionService;
        this.processService = processService;
        this.processInfoService = processInfoService;
    }


    /// <summary>
    /// Continuation for one accepted context. A canceled, unfinished or faulted accept, including
    /// one that ends once the listener stops, returns here with no response to close.
    /// </summary>
    private async void ListenerCallback(Task<HttpListenerContext> contextTask)
    {
        if (!contextTask.IsCompleted || contextTask.IsCanceled)
        {
            return;
        }
        HttpListenerContext context;
        try
        {
            context = contextTask.Result;
        }
        catch (Exception)
        {
            return;
        }

        var request = context.Request;
        var response = context.Response;

        logger.Debug($"processing http request ({request.HttpMethod}) [{request.Url}]");
        
        try
        {
            if (request.Url.Segments.Count() < 2)
            {
                throw new HttpListenerException((int)HttpStatusCode.NotFound, "insufficient segment count");
            }

            var handler = GetRouteHandler(request.Url.Segments[1], request.HttpMethod);
            if (handler == null)
            {
                throw new HttpListenerException((int)HttpStatusCode.NotFound, "missing handler");
            }

            // Enforcements run before dispatch and for OPTIONS too. A 403 from an origin check
            // stops the handler. Headers they add stay on the response the handler writes, because
            // every adapter wraps the same object.
            var routeOptions = handler.RouteOptions;
            foreach (var option in routeOptions)
            {
                option.Enforcement(authenticodeCertificateService, 
                    connectionService,
                    processInfoService,
                    processService).Enforce(new HttpListenerRequestAdapter(request), new HttpListenerResponseAdapter(response));
            }

            // A preflight gets 204 with only the headers the enforcements added; no handler method
            // runs.
            if (request.HttpMethod == HttpMethod.Options.Method)
            {
                response.StatusCode = (int)HttpStatusCode.NoContent;
            }
            else if (request.HttpMethod == HttpMethod.Get.Method)
            {
                if (handler is IGetHandler getHandler)
                {
                    await getHandler.Get(new HttpListenerRequestAdapter(request), new HttpListenerResponseAdapter(response));
                }
                else
                {
                    throw new HttpListenerException((int)HttpStatusCode.NotFound, "GET handler not found");
                }
            }
            else if (request.HttpMethod == HttpMethod.Post.Method)
            {
                if (handler is IPostHandler postHandler)
                {
                    await postHandler.Post(new HttpListenerRequestAdapter(request), new HttpListenerResponseAdapter(response));
                }
                else
                {
                    throw new HttpListenerException((int)HttpStatusCode.NotFound, "POST handler not found");
                }
            }
        }
        catch (HttpListenerException ex)
        {
            // ErrorCode carries the HTTP status chosen where the exception was thrown, e.g. 404
            // for an unknown route or 403 from an origin check.
            logger.Error($"Invalid request, responding with {ex.ErrorCode} [{request.Url}]");
            logger.Error($"Exception: {ex.Message}");
            response.StatusCode = ex.ErrorCode;
            response.ContentLength64 = 0;
        }
        catch (Exception ex)
        {
            // Any other failure, including an unmapped route option in Enforcement, becomes 500.
            logger.Error($"Unknown error while handling request {request.Url}", ex);
            response.StatusCode = (int)HttpStatusCode.InternalServerError;
        }
        finally
        {
            // The response is closed whatever path was taken; a failure while closing is only
            // logged, so it cannot escape this async void method.
            try
            {
                logger.Debug("Closing connection");
                response.Close();
            } 
            catch (Exception ex)
            {
                logger.Info("Exception while closing connection. Connection was likely already closed", ex);
            }
        }
    }

    /// <summary>
    /// Tries the ports in order with a fresh listener per port, and the first one that starts wins.
    /// On a bind failure it logs the owning process when one can be found. Throws if no port
    /// worked; otherwise it starts Serve on a task without waiting for it.
    /// </summary>
    public void Start()
    {
        continueServing = true;
        foreach (var port in attemptPortRange)
        {
            listener = new HttpListener();
            foreach (var route in Routes)
            {
                listener.Prefixes.Add(FullPrefixFromPath(port, route.RouteName));
            }

            try
            {
                listener.Start();
                UsedPort = port;
                break;
            }
            catch (HttpListenerException e)
            {
                logger.Error($"Unable to open port {port}", e);
                string pid = processService.GetProcessUsingPort(port);
                // An empty pid means no owner was found; a pid that is not a number is logged
                // without a name lookup.
                if (pid == string.Empty)
                {
                    logger.Error($"No process found using port {port}");
                }
                else
                {
                    logger.Error($"PID of process using port {port}: {pid}");
                    if (int.TryParse(pid, out int processId))
                    {
                        string processName = processService.GetProcessNameFromPid(processId);
                        logger.Error($"Process name using port {port}: {processName}");
                    }
                }
            }
        }
        if (UsedPort == 0)
        {
            throw new Exception("Cannot find an unused port in the specified range");
        }
        logger.Info($"Opening HttpServer on port {UsedPort}");
        Task.Factory.StartNew(Serve);

    }
    private string FullPrefixFromPath(int port, string routeName)
    {
        return $"{host}:{port}/{routeName}/";
    }

    /// <summary>
    /// Needs Start to have run, since listener is only assigned there. Clearing the flag first
    /// makes Serve leave its loop instead of accepting again.
    /// </summary>
    public void Stop()
    {
        logger.Info("initiating HttpServer termination");
        continueServing = false;
        listener.Stop();
    }

#nullable enable
    /// <summary>
    /// The route name must match exactly and the method ignoring case. OPTIONS matches any method
    /// and takes the first route with that name, e.g. the GET report handler for /report. A null
    /// path or no match gives null, which the callback turns into 404.
    /// </summary>
    private IHandler? GetRouteHandler(string? routePath, string? method)
    {
        if (routePath == null)
        {
            return null;
        }
        var trimmedPath = routePath.TrimEnd('/');
        return Routes
            .Where(r =>
                r.RouteName == trimmedPath &&
                (string.Equals(r.HttpMethod, method, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(method, HttpMethod.Options.Method, StringComparison.OrdinalIgnoreCase)
                ))
            .Select(h => h.Handler)
            .FirstOrDefault();
    }
#nullable disable

    /// <summary>
    /// Because ListenerCallback is async void, each continuation finishes when the callback returns
    /// or first awaits unfinished work, so the next accept can start while a handler is still
    /// running.
    /// </summary>
    private async void Serve()
    {
        while (continueServing)
        {
            await listener.GetContextAsync()
                .ContinueWith(ListenerCallback, cancellationToken);
        }
        logger.Info("HttpServer terminated.");
    }
}
