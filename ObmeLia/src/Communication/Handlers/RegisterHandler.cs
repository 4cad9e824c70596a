/*
 * Handles a registration POST. It first tries to identify the calling local process from the
 * connection's TCP port pair. It then reads a JSON RegisterCommand from the body, stamps it with
 * the browser label, version, process name and effective origin, and passes it to the injected
 * IUriHandler. A failed process lookup is only logged and leaves those three values null. Any
 * failure while building the command becomes a 400 HttpListenerException, and a true handler
 * result yields 204 No Content.
 */
using Common.Logging;
using ObmeLia.Command;
using ObmeLia.Communication.RouteOptions;
using ObmeLia.Extensions;
using ObmeLia.Utilities;
using ObmeLia.Utilities.Services;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace ObmeLia.Communication.Handlers
{
    public class RegisterHandler : PostJsonDataHandler, IPostHandler
    {
        private static ILog logger = LogManager.GetLogger<RegisterHandler>();

        private readonly IUriHandler handler;
        private readonly IConnectionService connectionService;
        private readonly IProcessInfoService processInfoService;
        private readonly IProcessService processService;

        public RegisterHandler(IUriHandler handler, IConnectionService connectionService, IProcessInfoService processInfoService, IProcessService processService)
        {
            this.handler = handler;
            this.connectionService = connectionService;
            this.processInfoService = processInfoService;
            this.processService = processService;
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
            var remotePort = request.RemoteEndPoint.Port;
            var localPort = request.LocalEndPoint.Port;
            string? label = null;
            string? version = null;
            string? processName = null;

            // The process lookup runs only when both ports are positive; otherwise label, version
            // and process name stay null.
            if (remotePort > 0 && localPort > 0)
            {
                try
                {
                    var browserInfo = new SourceProcessInfo(this.connectionService, this.processInfoService, this.processService, remotePort, localPort).Params;
                    // Indexing throws when a key is absent, and the catch below logs that error.
                    // Values read before the missing key stay set: if only the version key is
                    // missing, label is kept while version and process name stay null.
                    label = browserInfo[Configuration.Constants.ProcessDetection.BrowserLabel];
                    version = browserInfo[Configuration.Constants.ProcessDetection.BrowserVersion];
                    processName = browserInfo[Configuration.Constants.ProcessDetection.BrowserProcessName];
                }
                catch (Exception exception)
                {
                    logger.Error("Failed to retrieve calling process information. Message: " + exception.Message, exception);
                }
            }

            var origin = WebUtilities.GetEffectiveRequestOrigin(request, logger);

            RegisterCommand command;
            try
            {
                command = GetPostDataJsonFromRequest<RegisterCommand>(request);
                command.BrowserLabel = label;
                command.BrowserVersion = version;
                command.BrowserProcessName = processName;
                command.HttpOrigin = origin;
            }
            catch (Exception exception)
            {
                // Content-type, deserialization, validation and property errors are all rewrapped
                // as status 400 with the original message appended.
                throw new HttpListenerException((int)HttpStatusCode.BadRequest, "unable to extract registration post data: " + exception.Message);
            }


            if (await this.handler.HandleCommand(command))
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
