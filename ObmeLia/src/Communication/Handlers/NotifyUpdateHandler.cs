/*
 * Answers a POST by forwarding the request URL to the injected IUriHandler with a null parameter
 * map and ignores the body. True gives 204 No Content and an info log line, and false throws
 * HttpListenerException with status 400.
 */
using Common.Logging;
using ObmeLia.Communication.RouteOptions;
using ObmeLia.Extensions;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace ObmeLia.Communication.Handlers
{
    public class NotifyUpdateHandler : IPostHandler
    {
        private static ILog logger = LogManager.GetLogger<NotifyUpdateHandler>();

        private readonly IUriHandler handler;

        public NotifyUpdateHandler(IUriHandler handler)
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
