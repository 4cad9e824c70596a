/*
 * Exposes an HTTP GET endpoint at "alive" that hands the whole request to the base class's
 * PerformGet, passing the injected AliveHandler. The base class gets the handler's route options
 * through the HandlerRouteOptions override. Connection, process and certificate services go
 * straight to the base constructor, and the certificate service defaults to null when it is not
 * supplied.
 */
using ObmeLia.Communication.Handlers;
using ObmeLia.Communication.RouteOptions;
using ObmeLia.Utilities.Services.Certificates;
using ObmeLia.Utilities.Services;
using Microsoft.AspNetCore.Mvc;
using Common.Logging;
using ObmeLia.Exceptions;
using ObmeLia;

namespace LanteLor.Controllers
{
    [Route("alive")]
    [ApiController]
    public class AliveController : ValnovanControllerBase
    {
        private readonly AliveHandler _handler;
        /// <summary>
        /// This expression-bodied property is re-read on each access, so the base class sees
        /// whatever RouteOptions the handler exposes at that moment.
        /// </summary>
        protected override IEnumerable<RouteOption> HandlerRouteOptions => _handler.RouteOptions;
        protected override ILog Logger { get; } = LogManager.GetLogger<AliveController>();

        public AliveController(AliveHandler handler,
                               IConnectionService connectionService,
                               IProcessService processService,
                               IProcessInfoService processInfoService,
                               IAuthenticodeCertificateService? authenticodeCertificateService = null)
                           : base(connectionService, processService, processInfoService, authenticodeCertificateService)
        {
            _handler = handler;
        }

        [HttpGet]
        public async Task Get()
        {
            await PerformGet(_handler);
        }
    }
}
