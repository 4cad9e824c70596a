/*
 * Answers a GET that names a feature in its query string. The URL is forwarded to the injected
 * IUriHandler only when that feature id is on an allow list. A missing or unlisted id ends in the
 * same 400 HttpListenerException as a false result from the handler, and success gives 204 No
 * Content.
 */
using Common.Logging;
using ObmeLia.Command;
using ObmeLia.Communication.RouteOptions;
using ObmeLia.Extensions;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace ObmeLia.Communication.Handlers
{
    public class FeatureHandler : IGetHandler
    {
        private static ILog logger = LogManager.GetLogger<FeatureHandler>();

        private readonly IUriHandler handler;

        /// <summary>
        /// Allow list of feature ids. It is supplied by the caller or, when the constructor gets
        /// null, taken from Configuration.Constants.SupportedFeatures.
        /// </summary>
        private readonly List<string> supportedFeatures;

        public FeatureHandler(IUriHandler handler, List<string>? supportedFeatures = null)
        {
            this.handler = handler;
            this.supportedFeatures = supportedFeatures ?? Configuration.Constants.SupportedFeatures;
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
            string? featureId = request.QueryString[CommandParser.FeatureIDUriKey];
            // Example: a query without the key yields null, so success is false and the URI
            // handler is never called. List.Contains uses default string equality, so the id must
            // match its list entry exactly, including case.
            bool success = featureId != null && supportedFeatures.Contains(featureId);

            if (success) 
            {
                success = await this.handler.HandleUri(request.Url, null);
            }

            if (success)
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
