/*
 * Declares HTTP helpers for JSON posts and reads, a plain post with an origin, downloads into a
 * caller's stream, and URI checks.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ObmeLia.Web
{
    public interface IBaseHTTPClient
    {
        Task<HttpResponseMessage> PostJson<T>(System.Uri requestUri, T payload);
        /// <summary>
        /// Cancellation token is optional here.
        /// </summary>
        Task<T> GetJson<T>(System.Uri requestUri, CancellationToken? token = null) where T : class;
        Task<bool> Post(System.Uri requestUri, string origin, CancellationToken token);
        Task DownloadFile(System.Uri requestUri, System.IO.Stream targetStream, CancellationToken token);
        bool CheckUriValidity(System.Uri requestUri);
    }
}
