/*
 * Answers a POST by passing the request URL to the injected IUriHandler and never reads the body.
 * A true result sets 204 No Content and logs it, and a false result throws HttpListenerException
 * carrying 400.
 */
using Common.Logging;
using ObmeLia.Communication.RouteOptions;
using ObmeLia.Extensions;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace ObmeLia.Communication.Handlers
{

    public class CloseAppHandler : IPostHandler
    {
        private static ILog logger = LogManager.GetLogger<CloseAppHandler>();

        private readonly IUriHandler handler;

        public CloseAppHandler(IUriHandler handler)
        {
            this.handler = handler;
        }

        public IEnumerable<RouteOption> RouteOptions
        {
            get
            {
                return new List<RouteOption> { RouteOption.EvteDex, RouteOption.ValnovanSigned };
            }
        }

        public async Task Post(IHttpListenerRequest request, IHttpListenerResponse response)
        {
            // Null goes in as the parameter map because no information about the calling process
            // is gathered on this route.
            if (await this.handler.HandleUri(request.Url, null))
            {
                response.StatusCode = (int)HttpStatusCode.NoContent;

                logger.Info($"request uri handled, responding {response.StatusCode} [{request.Url}]");
            }
            else
            {
                throw new HttpListenerException((int)HttpStatusCode.BadRequest, "handler couldn't process the command");
            }
        }
    }
}
