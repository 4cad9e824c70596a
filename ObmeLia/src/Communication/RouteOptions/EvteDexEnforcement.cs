/*
 * Origin check and CORS header writer used as a route option enforcement. HttpServer calls Enforce
 * on every matched request, preflights included, before any handler runs.
 */
namespace ObmeLia.Communication.RouteOptions;

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Common.Logging;
using ObmeLia.Extensions;
using ObmeLia.Utilities;

/// <summary>
/// Lets a request through only when its effective origin is an https subdomain of melmerex.com and
/// adds the CORS response headers.
/// </summary>
public class EvteDexEnforcement : IRouteOptionEnforcement {
    private static readonly ILog logger = LogManager.GetLogger<EvteDexEnforcement>();
    /// <summary>
    /// Compiled once in the static constructor and matched ignoring case. The pattern is anchored
    /// at both ends, so a plain http origin or one ending in a port such as ":443" does not match.
    /// </summary>
    public static readonly IReadOnlyCollection<Regex> AcceptedOriginPatterns;

    static EvteDexEnforcement() {
        var commonRegexOptions = RegexOptions.IgnoreCase | RegexOptions.Compiled;
        AcceptedOriginPatterns = new List<Regex>() {
            new Regex("^https:\\/\\/.*[.]melmerex[.]com$", commonRegexOptions)
        };
    }

    [SuppressMessage("Minor Code Smell", "S1066:Collapsible \"if\" statements should be merged",
        Justification = "Current structure is more clear")]
    public void Enforce(IHttpListenerRequest request, IHttpListenerResponse response) {
        var origin = WebUtilities.GetEffectiveRequestOrigin(request, logger);

        // Any exception in this block, including First throwing when no pattern matches, becomes a
        // 403 HttpListenerException, which HttpServer returns as the status.
        try {
            AcceptedOriginPatterns.First(pattern => pattern.Match(origin).Success);
            // The accepted origin is echoed back instead of a wildcard, and the allowed headers
            // and methods cover preflights for GET and POST.
            response.Headers.Add("Access-Control-Allow-Origin", origin);
            response.Headers.Add("Access-Control-Allow-Headers", "x-xsrftoken, content-type");
            response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            response.Headers.Add("Cache-Control", "no-store, must-revalidate");

            // Allow private network access for the device health app
            // https://developer.chrome.com/blog/private-network-access-preflight
            if (request.Headers.Get("Access-Control-Request-Private-Network") == "true") {
                response.Headers.Add("Access-Control-Allow-Private-Network", "true");
            }
        }
        catch {
            throw new HttpListenerException((int)HttpStatusCode.Forbidden, $"Invalid origin {origin}");
        }
    }
}
