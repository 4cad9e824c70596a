/*
 * Checks that EvteDexEnforcement.Enforce adds CORS and no-store headers only for the one allowed
 * HTTPS origin, taken from Origin or Referer. Any other request must throw an
 * HttpListenerException with code 403, without setting Access-Control-Allow-Origin.
 */
using System.Net;
using ObmeLia.Communication.RouteOptions;
using Xunit;

namespace Security.Tests.ObmeLia;

public class EvteDexEnforcementTests
{
    [Theory]
    [InlineData("Origin", "https://app.melmerex.com", "true", "true")]
    [InlineData("Referer", "https://app.melmerex.com/page?x=1", null, null)]
    public void MelmerexHttpsOriginGetsCorsHeaders(string header, string value, string privateNetworkAsked, string privateNetworkAllowed)
    {
        var request = new FakeRequest();
        request.Headers.Add(header, value);
        if (privateNetworkAsked != null)
        {
            request.Headers.Add("Access-Control-Request-Private-Network", privateNetworkAsked);
        }
        var response = new FakeResponse();

        new EvteDexEnforcement().Enforce(request, response);

        var origin = new Uri(value).GetLeftPart(UriPartial.Authority);
        Assert.Equal(origin, response.Headers["Access-Control-Allow-Origin"]);
        Assert.Equal("x-xsrftoken, content-type", response.Headers["Access-Control-Allow-Headers"]);
        Assert.Equal("GET, POST, OPTIONS", response.Headers["Access-Control-Allow-Methods"]);
        Assert.Equal("no-store, must-revalidate", response.Headers["Cache-Control"]);
        Assert.Equal(privateNetworkAllowed, response.Headers["Access-Control-Allow-Private-Network"]);
    }

    /// <summary>
    /// No origin, plain http, the parent domain, a lookalike with extra text before or after, and
    /// an explicit non-default port are all refused, so the match must be exact.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("http://app.melmerex.com")]
    [InlineData("https://melmerex.com")]
    [InlineData("https://evilmelmerex.com")]
    [InlineData("https://app.melmerex.com.evil")]
    [InlineData("https://app.melmerex.com:8443")]
    public void OtherOriginIsForbidden(string origin)
    {
        var request = new FakeRequest();
        if (origin != null)
        {
            request.Headers.Add("Origin", origin);
        }
        var response = new FakeResponse();

        var error = Assert.Throws<HttpListenerException>(() => new EvteDexEnforcement().Enforce(request, response));

        Assert.Equal(403, error.ErrorCode);
        Assert.Null(response.Headers["Access-Control-Allow-Origin"]);
    }
}
