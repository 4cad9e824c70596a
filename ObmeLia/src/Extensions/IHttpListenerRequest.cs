/*
 * Mirrors the HttpListenerRequest members that handlers read, behind an interface; the tests'
 * FakeRequest implements it with real headers and null for everything else.
 */
namespace ObmeLia.Extensions;

using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

public interface IHttpListenerRequest
{
    Uri Url { get; }
    NameValueCollection QueryString { get; }
    IPEndPoint RemoteEndPoint { get; }
    IPEndPoint LocalEndPoint { get; }
    string ContentType { get; }
    Encoding ContentEncoding { get; }
    Stream InputStream { get; }
    NameValueCollection Headers { get; }
}
