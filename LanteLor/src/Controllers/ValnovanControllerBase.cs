/*
 * Runs each request through listener-style handlers: PerformRequest wraps the ASP.NET request in
 * an adapter, loads its body, runs each enforcement from the subclass's HandlerRouteOptions and
 * then the given handler, all against a fresh response adapter. SetResponse then copies only that
 * adapter's status code and headers onto the real response. An HttpListenerException thrown by an
 * enforcement or a handler becomes the response status through its ErrorCode.
 */
using System.Net;
using Common.Logging;
using LanteLor.Models;
using ObmeLia.Communication.Handlers;
using ObmeLia.Communication.RouteOptions;
using ObmeLia.Extensions;
using ObmeLia.Utilities.Services;
using ObmeLia.Utilities.Services.Certificates;
using Microsoft.AspNetCore.Mvc;
using static ObmeLia.Communication.RouteOptions.RouteOptionMethods;

namespace LanteLor.Controllers;

public abstract class ValnovanControllerBase : ControllerBase
{
    protected abstract ILog Logger { get; }
    protected abstract IEnumerable<RouteOption> HandlerRouteOptions { get; }

    private readonly IConnectionService _connectionService;
    private readonly IProcessService _processService;
    private readonly IProcessInfoService _processInfoService;
    /// <summary>
    /// Stays null when the optional constructor argument is left out, and is passed on as null to
    /// each enforcement.
    /// </summary>
    private readonly IAuthenticodeCertificateService _authenticodeCertificateService;
	
    public ValnovanControllerBase(IConnectionService connectionService,
	    IProcessService processService, IProcessInfoService processInfoService, IAuthenticodeCertificateService? authenticodeCertificateService = null)
    {
	    _connectionService = connectionService;
	    _processService = processService;
	    _processInfoService = processInfoService;
	    _authenticodeCertificateService = authenticodeCertificateService;
    }

    [HttpOptions]
    public async Task Options()
    {
	    // The preflight answer is 204, and it is only reached after the same enforcements pass.
	    await PerformRequest((_, response) =>
	    {
		    response.StatusCode = (int)HttpStatusCode.NoContent;

		    return Task.CompletedTask;
	    });
    }

    protected async Task PerformGet(IGetHandler handler)
    {
	    await PerformRequest(async (request, response) =>
	    {
		    // The GET handler is called synchronously through the wrapper; the await only keeps
		    // the delegate's Task shape.
		    new GetHandlerWrapper(handler).GetHandle(request, response);
		    await Task.CompletedTask;
	    });
    }

    protected async Task PerformPost(IPostHandler handler)
    {
	    await PerformRequest(async (request, response) =>
	    {
		    await handler.Post(request, response);
	    });
    }
    
    private async Task PerformRequest(Func<IHttpListenerRequest, IHttpListenerResponse, Task> handle)
    {
	    var request = new AspRequestAdapter(Request);
	    await request.LoadBody();
	    var response = new AspResponseAdapter();

	    try
	    {
		    // Enforcements run in order; the first one that throws skips the rest and the handler.
		    foreach (var option in HandlerRouteOptions)
		    {
			    option.Enforcement(_authenticodeCertificateService, _connectionService, _processInfoService, _processService).Enforce(request, response);
		    }

		    await handle(request, response);
		    SetResponse(response);
	    }
	    catch (HttpListenerException exception)
	    {
		    // Only HttpListenerException is turned into a status here; other exceptions leave this
		    // method. For example, an ErrorCode of 403 is sent as status 403.
		    Logger.Error($"Invalid request, responding with {exception.ErrorCode} [{request.Url}]");
		    Logger.Error("Exception: " + exception.Message);
		    response.StatusCode = exception.ErrorCode;

		    SetResponse(response);
	    }
    }

    private void SetResponse(AspResponseAdapter response)
    {
	    Response.StatusCode = response.StatusCode;

	    foreach (string key in response.Headers.Keys)
	    {
		    // A header the framework already set is overwritten rather than added twice.
		    if (Response.Headers.ContainsKey(key))
		    {
			    Response.Headers[key] = response.Headers[key];
		    }
		    else
		    {
			    Response.Headers.Add(key, response.Headers[key]);
		    }
	    }

	    // No body is copied from the adapter, so every response is sent empty.
	    Response.ContentLength = 0;
    }
}
