namespace ObmeLia.Communication.Handlers;

using System.Threading.Tasks;
using ObmeLia.Extensions;

public interface IGetHandler : IHandler
{
    Task Get(IHttpListenerRequest request, IHttpListenerResponse response);
}
