/*
 * Plain response object for IHttpListenerResponse: a settable status code and a header collection
 * that starts empty.
 */
using Microsoft.AspNetCore.Http;
using ObmeLia.Extensions;
using System.Net;

namespace LanteLor.Models
{
    public class AspResponseAdapter : IHttpListenerResponse
    {
        public int StatusCode { get; set; }
        public WebHeaderCollection Headers { get; set; } = new WebHeaderCollection();
    }
}
