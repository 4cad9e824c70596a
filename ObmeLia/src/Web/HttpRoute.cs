/*
 * Mutable record tying a route name and an HTTP method string to an IHandler.
 */
using ObmeLia.Communication.Handlers;

namespace ObmeLia.Web
{
    public class HttpRoute
    {
        public string RouteName { get; set; }
        public IHandler Handler { get; set; }
        public string HttpMethod { get; set; }
    }
}
