using System;
using System.Threading.Tasks;

namespace ObmeLia.Communication.Rpc
{
    /// <summary>
    /// One RPC exchange: the client sends a request and receives a response, the handler receives
    /// the request and sends the response.
    /// </summary>
    public interface IRpcConnection : IDisposable
    {
        Task Send<T>(T message) where T : class;

        Task<T> Receive<T>() where T : class;
    }
}
