namespace ObmeLia.Communication.Handlers;

using System.Threading.Tasks;
using ObmeLia.Extensions;

public interface IPostHandler : IHandler
{
    Task Post(IHttpListenerRequest request, IHttpListenerResponse response);
}
