/*
 * Serves POST requests on the register route by handing the injected RegisterHandler to the
 * inherited PerformPost. The base class also gets this handler's route options through
 * HandlerRouteOptions. The connection, process and certificate services only pass through to the
 * base constructor.
 */
using Common.Logging;
using ObmeLia.Communication.Handlers;
using ObmeLia.Communication.RouteOptions;
using ObmeLia.Utilities.Services;
using ObmeLia.Utilities.Services.Certificates;
using Microsoft.AspNetCore.Mvc;

namespace LanteLor.Controllers;

[Route("register")]
[ApiController]
// ReSharper disable once ClassNeverInstantiated.Global
public class RegisterController : ValnovanControllerBase
{
	private readonly RegisterHandler _registerHandler;

	/// <summary>
	/// Read from the handler on every access, so any change to RegisterHandler's options applies to
	/// this route without touching the controller.
	/// </summary>
	protected override IEnumerable<RouteOption> HandlerRouteOptions => _registerHandler.RouteOptions;

	protected override ILog Logger { get; } = LogManager.GetLogger<RegisterController>();

	public RegisterController(RegisterHandler registerHandler,
		IConnectionService connectionService,
		IProcessService processService, IProcessInfoService processInfoService, IAuthenticodeCertificateService? authenticodeCertificateService = null) : base(connectionService,
		processService, processInfoService, authenticodeCertificateService)
	{
		_registerHandler = registerHandler;
	}

	/// <summary>
	/// Accepts a POST request to '/register' with the registration keys as JSON.
	/// </summary>
	[HttpPost]
	public async Task Register()
	{
		await PerformPost(_registerHandler);
	}
}
