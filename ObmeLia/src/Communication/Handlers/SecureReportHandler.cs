/*
 * Handles a POST carrying a JSON health report. It gathers five properties of the calling process
 * from the TCP port pair and derives the effective origin. It builds a HealthReportCommand from
 * the body, stamps those values and the URL scheme onto it, and forwards it to the injected
 * IUriHandler. Missing individual properties go through TryGetBrowserProperty, so an absent key
 * leaves only that value null. A failure of the whole lookup is logged and leaves all five null.
 * Any error while parsing or stamping the command becomes a 400 HttpListenerException; a false
 * handler result also gives 400, and success gives 204 No Content.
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
    public class SecureReportHandler : PostJsonDataHandler, IPostHandler
    {
        private static ILog logger = LogManager.GetLogger<SecureReportHandler>();

        private readonly IUriHandler handler;
        private readonly IConnectionService connectionService;
        private readonly IProcessInfoService processInfoService;
        private readonly IProcessService processService;

        public SecureReportHandler(IUriHandler handler, IConnectionService connectionService, IProcessInfoService processInfoService, IProcessService processService)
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
            string? processOwner = null;
            string? processFilename = null;


            // The lookup runs only when both ports are positive; otherwise all five process values
            // stay null.
            if (remotePort > 0 && localPort > 0)
            {
                try
                {
                    var browserInfo = new SourceProcessInfo(this.connectionService, this.processInfoService, this.processService, remotePort, localPort).Params;
                    label = TryGetBrowserProperty(browserInfo, Configuration.Constants.ProcessDetection.BrowserLabel);
                    version = TryGetBrowserProperty(browserInfo, Configuration.Constants.ProcessDetection.BrowserVersion);
                    processName = TryGetBrowserProperty(browserInfo, Configuration.Constants.ProcessDetection.BrowserProcessName);
                    processOwner = TryGetBrowserProperty(browserInfo, Configuration.Constants.ProcessDetection.BrowserProcessOwner);
                    processFilename = TryGetBrowserProperty(browserInfo, Configuration.Constants.ProcessDetection.ProcessFileName);
                }
                catch (Exception exception)
                {
                    logger.Error("Failed to retrieve calling process information. Message: " + exception.Message, exception);
                }
            }

            var origin = WebUtilities.GetEffectiveRequestOrigin(request, logger);

            // extract the health data contained in the request's post data
            HealthReportCommand command;
            try
            {
                command = GetPostDataJsonFromRequest<HealthReportCommand>(request);
                command.BrowserLabel = label;
                command.BrowserVersion = version;
                command.BrowserProcessName = processName;
                command.BrowserProcessOwner = processOwner;
                command.BrowserFilename = processFilename;
                command.HttpOrigin = origin;
                // Because this conversion sits inside the try, any exception it raises is reported
                // as status 400 just like a body error.
                command.CommunicationScheme = CommunicationScheme.FromString(request.Url.Scheme);
            }
            catch (Exception exception)
            {
                throw new HttpListenerException((int)HttpStatusCode.BadRequest, "unable to extract health report post data: " + exception.Message);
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
        /// <summary>
        /// Reads one property, logging a warning and returning null when the key is absent.
        /// Example: with only the label key present, label is set and the other four calls return
        /// null, each with its own warning.
        /// </summary>
        private string? TryGetBrowserProperty(Dictionary<string,string> browserInfo, string property)
        {
            if (!browserInfo.ContainsKey(property))
            {
                logger.Warn($"Failed to get property of the calling process: {property}");
                return null;
            } 
            return browserInfo[property];
        }
    }
}
