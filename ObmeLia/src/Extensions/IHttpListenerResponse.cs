/*
 * Exposes only a response's status code and headers, both settable; the tests' FakeResponse
 * implements it.
 */
namespace ObmeLia.Extensions;

using System.Net;

public interface IHttpListenerResponse
{
    int StatusCode { get; set; }
    WebHeaderCollection Headers { get; set; }
}
