/*
 * Forwards StatusCode and Headers both ways to the wrapped HttpListenerResponse, so headers added
 * through any adapter land on the one response.
 */
namespace ObmeLia.Extensions;

using System.Net;

public class HttpListenerResponseAdapter: IHttpListenerResponse
{
    private HttpListenerResponse _response;

    public HttpListenerResponseAdapter(HttpListenerResponse response)
    {
        _response = response;
    }
    public int StatusCode
    {
        get => _response.StatusCode;
        set => _response.StatusCode = value;
    }

    public WebHeaderCollection Headers
    {
        get => _response.Headers;
        set => _response.Headers = value;
    }
}
