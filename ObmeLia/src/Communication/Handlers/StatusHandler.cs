/*
 * Passes the GET request's URL unchanged to the URI handler, with no calling-process or origin
 * details; a true result sets 204 and logs it, and a false result throws a 400 instead.
 */
using Common.Logging;
using ObmeLia.Communication.RouteOptions;
using ObmeLia.Extensions;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace ObmeLia.Communication.Handlers
{
    /// <summary>
    /// Forwards a GET to the URI handler with no extra details and returns 204 on success.
    /// </summary>
    public class StatusHandler : IGetHandler
    {
        private static ILog logger = LogManager.GetLogger<StatusHandler>();

        private readonly IUriHandler handler;

        public StatusHandler(IUriHandler handler)
        {
            this.handler = handler;
        }

        public IEnumerable<RouteOption> RouteOptions
        {
            get
            {
                // Each read of the property builds a new one-element list.
                return new List<RouteOption> { RouteOption.EvteDex };
            }
        }

        public async Task Get(IHttpListenerRequest request, IHttpListenerResponse response)
        {
            if (await this.handler.HandleUri(request.Url, null))
            {
                response.StatusCode = (int)HttpStatusCode.NoContent;

                logger.Info($"request uri handled, responding {response.StatusCode} [{request.Url}]");
            }
            else
            {
                // The response status is not set in this branch; the 400 is carried only by the
                // thrown exception.
                throw new HttpListenerException((int)HttpStatusCode.BadRequest, "handler couldn't process the command");
            }
        }
    }
}
