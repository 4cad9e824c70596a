/*
 * Handles a POST whose body is a JSON BluetoothAdvertisementCommand. The inherited
 * PostJsonDataHandler checks the content type, parses the body and validates it, and the injected
 * IUriHandler then runs the command. A true result gives 204 No Content and an info log line.
 */
using Common.Logging;
using ObmeLia.Command;
using ObmeLia.Communication.RouteOptions;
using ObmeLia.Extensions;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;


namespace ObmeLia.Communication.Handlers
{
    public class BluetoothAdvertisementHandler : PostJsonDataHandler, IPostHandler
    {
        private static ILog logger = LogManager.GetLogger<BluetoothAdvertisementHandler>();
        private readonly IUriHandler handler;

        public BluetoothAdvertisementHandler(IUriHandler handler)
        {
            this.handler = handler;
        }

        public IEnumerable<RouteOption> RouteOptions
        {
            get
            {
                return new List<RouteOption> { RouteOption.EvteDex };
            }
        }

        public async Task Post(IHttpListenerRequest request, IHttpListenerResponse response)
        {
            var command = GetPostDataJsonFromRequest<BluetoothAdvertisementCommand>(request);

            // A parse or validation exception from the line above is not caught here, so the URI
            // handler never sees a malformed command. A false result from the handler becomes
            // status 400.
            if (await handler.HandleCommand(command))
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
