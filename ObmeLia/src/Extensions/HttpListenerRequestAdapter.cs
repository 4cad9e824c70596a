/*
 * Exposes the part of HttpListenerRequest that enforcements and handlers read, through
 * IHttpListenerRequest. Each property reads the wrapped request on access, so several adapters
 * over one request see the same data and the same input stream.
 */
namespace ObmeLia.Extensions;

using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

public class HttpListenerRequestAdapter: IHttpListenerRequest
{
    private readonly HttpListenerRequest _request;
    
    public HttpListenerRequestAdapter(HttpListenerRequest request)
    {
        _request = request;
    }
    public Uri Url => _request.Url;
    public NameValueCollection QueryString => _request.QueryString;
    public IPEndPoint RemoteEndPoint => _request.RemoteEndPoint;
    public IPEndPoint LocalEndPoint => _request.LocalEndPoint;
    public string ContentType => _request.ContentType;
    public Encoding ContentEncoding => _request.ContentEncoding;
    public Stream InputStream => _request.InputStream;
    public NameValueCollection Headers => _request.Headers;
}
