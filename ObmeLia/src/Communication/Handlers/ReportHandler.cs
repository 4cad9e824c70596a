/*
 * Handles a GET report without reading any body. It collects what it can about the calling process
 * from the TCP port pair and adds the effective request origin. It strips two signing parameters
 * from the query and hands the trimmed URI and that dictionary to the injected IUriHandler. True
 * gives 204 No Content, and false throws a 400 HttpListenerException.
 */
using Common.Logging;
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
    public class ReportHandler : IGetHandler
    {
        private static ILog logger = LogManager.GetLogger<ReportHandler>();

        private readonly IUriHandler handler;
        private readonly IConnectionService connectionService;
        private readonly IProcessInfoService processInfoService;
        private readonly IProcessService processService;

        public ReportHandler(IUriHandler handler, IConnectionService connectionService, IProcessInfoService processInfoService, IProcessService processService)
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

        public async Task Get(IHttpListenerRequest request, IHttpListenerResponse response)
        {
            // Starts empty so the origin can still be added when the process lookup is skipped or
            // fails.
            Dictionary<string, string> browserInfo = new Dictionary<string, string>();
            var remotePort = request.RemoteEndPoint.Port;
            var localPort = request.LocalEndPoint.Port;

            if (remotePort > 0 && localPort > 0)
            {
                try
                {                                                            
                    // On success this reference is replaced by the dictionary from
                    // SourceProcessInfo, and the origin below is added to that object.
                    browserInfo = new SourceProcessInfo(this.connectionService,this.processInfoService,this.processService, remotePort, localPort).Params;
                }
                catch (Exception exception)
                {
                    logger.Error("Failed to retrieve calling process information. Message: " + exception.Message, exception);
                }
            }

            var origin = WebUtilities.GetEffectiveRequestOrigin(request, logger);
            // Dictionary.Add throws ArgumentException if the origin key is already present, and
            // that exception is not caught in this method.
            browserInfo.Add(Configuration.Constants.RequestValidation.HttpOrigin, origin);

            // ***legacy key***
            // inspect the request uri and remove the 'akey' and 'ukey' parameters from it before we send the information to the client.
            var legacyKeys = new[] { Configuration.Constants.PayloadSigning.AKeyParamName, Configuration.Constants.PayloadSigning.UKeyParamName };
            // Only the URI handed on is trimmed; the log line below still prints the original
            // request.Url, parameters included.
            var uri = request.Url.DropQueryParameters(legacyKeys);

            if (await this.handler.HandleUri(uri, browserInfo))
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
