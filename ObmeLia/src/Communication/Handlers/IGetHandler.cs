/*
 * Contract for a handler that answers a GET, given wrapped request and response objects.
 */
using ObmeLia.Extensions;
using System.Threading.Tasks;

namespace ObmeLia.Communication.Handlers
{
    public interface IGetHandler : IHandler
    {
        Task Get(IHttpListenerRequest request, IHttpListenerResponse response);
    }
}
