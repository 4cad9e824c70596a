/*
 * Server side of the in-process shim. It holds the single request given at construction for the
 * handler to Receive, and keeps the last response the handler Sends so the client side can read it
 * through GetResponse.
 */
using System;
using System.Threading.Tasks;
using ObmeLia.Communication.Rpc.Messages;

namespace ObmeLia.Communication.Rpc
{
    public class ShimmedRpcServerConnection<TRequest, TResponse> : IRpcConnection, IDisposable 
        where TRequest : class
        where TResponse : class,IRpcResponse
    {
        private readonly TRequest _request;
        private TResponse _response;

        public ShimmedRpcServerConnection(TRequest request)
        {
            _request = request;
        }

        public void Dispose()
        {
        }

        public Task Send<T>(T message) where T : class
        {
            var response = message as TResponse;
            if (response != null)
            {
                _response = response;
                return Task.CompletedTask;
            }
            throw new InvalidOperationException("Error: Server.Send() was called with unexpected parameter");
        }

        public Task<T> Receive<T>() where T : class
        {
            // The as cast makes a type mismatch and a null request fail the same way, with
            // InvalidOperationException.
            var request = _request as T;
            if (request != null)
            {
                return Task.FromResult(request);
            }
            throw new InvalidOperationException("Error: Server.Receive() was called with unexpected parameter");
        }

        public TResponse GetResponse()
        {
            // Null here means the handler never called Send with a TResponse.
            if (_response == null)
            {
                throw new InvalidOperationException("No response was sent on the connection");
            }
            
            return _response;
        }

    }
}
