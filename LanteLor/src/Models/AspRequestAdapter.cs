using ObmeLia.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace LanteLor.Models
{
    /// <summary>
    /// Copies an ASP.NET Core request into the IHttpListenerRequest shape; the body stays empty
    /// until LoadBody is called.
    /// </summary>
    internal class AspRequestAdapter : IHttpListenerRequest
    {
        public Uri Url { get; private set; }
        public NameValueCollection QueryString { get; private init; }
        public IPEndPoint RemoteEndPoint { get; private init; }
        public IPEndPoint LocalEndPoint { get; private init; }
        public string ContentType { get; private init; }
        public Encoding ContentEncoding { get; private init; }
        public Stream InputStream { get; private set; }
        public NameValueCollection Headers { get; private init; }

        private readonly HttpRequest _request;

        public AspRequestAdapter(HttpRequest request)
        {
            Url = new Uri(request.GetEncodedUrl());
            QueryString = new NameValueCollection();
            foreach(var queryParameter in request.Query)
            {
                QueryString.Add(queryParameter.Key, queryParameter.Value);
            }

            var httpContext = request.HttpContext;
            RemoteEndPoint = new IPEndPoint(httpContext.Connection.RemoteIpAddress, httpContext.Connection.RemotePort);
            LocalEndPoint = new IPEndPoint(httpContext.Connection.LocalIpAddress, httpContext.Connection.LocalPort);
            ContentType = request.ContentType;
            // The charset of the Content-Type header, as HttpListenerRequest gives it; without one,
            // or with one that is not a registered encoding name, the platform default is used.
            ContentEncoding = request.GetTypedHeaders().ContentType?.Encoding ?? Encoding.Default;
            // An empty placeholder, so InputStream is never null before LoadBody.
            InputStream = new MemoryStream();

            Headers = new NameValueCollection();
            foreach(var header in request.Headers)
            {
                Headers.Add(header.Key, header.Value);
            }

            _request = request;
        }

        public async Task LoadBody()
        {
            // Rewinding requires a seekable body, which the buffering middleware in Program
            // provides.
            _request.Body.Position = 0;  // just to be safe
            var body = new MemoryStream();
            await _request.Body.CopyToAsync(body);

            // copy the request body's bytes to a stream that can be disposed off, but leave
            // the request body stream open since the request might not be from our listener
            body.Position = 0;
            InputStream = body;

            _request.Body.Position = 0;  // rewind to the head so it's available in case we still need access
        }
    }
}
