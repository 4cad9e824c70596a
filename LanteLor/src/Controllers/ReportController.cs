using System.Diagnostics.CodeAnalysis;
using Common.Logging;
using ObmeLia.Communication.Handlers;
using ObmeLia.Communication.RouteOptions;
using ObmeLia.Utilities.Services;
using ObmeLia.Utilities.Services.Certificates;
using Microsoft.AspNetCore.Mvc;

namespace LanteLor.Controllers;

[Route("report")]
[ApiController]
// ReSharper disable once ClassNeverInstantiated.Global
public class ReportController : ValnovanControllerBase
{
	private readonly ReportHandler _reportHandler;
	
	private readonly SecureReportHandler _secureReportHandler;

	/// <summary>
	/// Every action here, the OPTIONS preflight included, is checked with the route options of the
	/// secure report handler.
	/// </summary>
	protected override IEnumerable<RouteOption> HandlerRouteOptions => _secureReportHandler.RouteOptions;

	protected override ILog Logger { get; } = LogManager.GetLogger<ReportController>();
	
	public ReportController(ReportHandler reportHandler, SecureReportHandler secureReportHandler,
		IConnectionService connectionService,
		IProcessService processService, IProcessInfoService processInfoService, IAuthenticodeCertificateService? authenticodeCertificateService = null) : base(connectionService,
		processService, processInfoService, authenticodeCertificateService)
	{
		_reportHandler = reportHandler;
		_secureReportHandler = secureReportHandler;
	}
	
	/// <summary>
	/// Accepts a POST request to '/report' and processes the request to see if there's any device health data.
	/// </summary>
	[HttpPost]
	public async Task SecureReport()
	{
		// POST goes through the route checks before the secure handler reads the report body.
		await PerformPost(_secureReportHandler);
	}

	/// <summary>
	/// Answers a GET request to '/report' with information about the local machine.
	/// </summary>
	[HttpGet]
	public async Task Report()
	{
		// GET passes the same checks as POST, then the plain report handler fills in the response.
		await PerformGet(_reportHandler);
	}
}
