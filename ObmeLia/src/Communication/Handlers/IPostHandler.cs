/*
 * Contract for a handler that answers a POST, given wrapped request and response objects.
 */
using ObmeLia.Extensions;
using System.Threading.Tasks;

namespace ObmeLia.Communication.Handlers
{
    public interface IPostHandler : IHandler
    {
        Task Post(IHttpListenerRequest request, IHttpListenerResponse response);
    }
}
