/*
 * Runs RPC handlers in-process instead of over a pipe. The factory maps a pipe name to a client
 * connection that wraps a fresh instance of the matching handler. The caller sends one request,
 * which is only stored. Receive then builds a server connection around that request, runs the
 * handler against it and returns the response the handler sent. Send must come before Receive, and
 * each Receive runs the handler again on the last stored request.
 */
using System;
using ObmeLia.Communication.Rpc.Handlers;
using ObmeLia.Communication.Rpc.Messages;
using ObmeLia.Utilities.Services;
using System.Threading.Tasks;

namespace ObmeLia.Communication.Rpc
{
    public class ShimmedRpcClientConnection<TRequest, TResponse> : IRpcConnection, IDisposable
        where TRequest : class
        where TResponse : class, IRpcResponse
    {
        /// <summary>
        /// As a driver/client, we can only expect to be making one request per connection. A MessageFormatter can at most serialized one object. 
        /// Therefore, only allow the client to send one request object per connection.
        /// </summary>
        private TRequest _request;
        private readonly IRpcHandler _handler;

        public ShimmedRpcClientConnection(IRpcHandler handler)
        {
            _handler = handler;
        }
        public void Dispose()
        {
        }

        public Task Send<T>(T message) where T : class
        {
            // A message of any other type throws, and a second Send replaces the stored request.
            var request = message as TRequest;
            if (request != null)
            {
                _request = request;
                return Task.CompletedTask;
            }
            throw new InvalidOperationException("Error: Client.Send() was called with unexpected parameter");
        }

        public async Task<T> Receive<T>() where T : class
        {
            // Example: calling Receive on a client typed for RegisterResponse and asking for
            // GetComputerKeyResponse throws before the handler runs.
            if (typeof (T) != typeof (TResponse))
            {
                throw new InvalidOperationException("Error: Client.Receive() was called with unexpected parameter");
            }

            // If Send was never called, the server connection holds null and its Receive throws,
            // so the handler sees that failure on its first read.
            var serverConnection = new ShimmedRpcServerConnection<TRequest, TResponse>(_request);

            await _handler.Handle(serverConnection);

            // GetResponse throws when the handler returned without sending, so that case surfaces
            // here as InvalidOperationException.
            return serverConnection.GetResponse() as T;
        }
    }

    public class ShimmedRpcConnectionFactory : IRpcConnectionFactory
    {
        private readonly IRegistrationService _registrationService;

        public ShimmedRpcConnectionFactory(IRegistrationService registrationService)
        {
            _registrationService = registrationService;
        }

        public Task<IRpcConnection> SecureConnectAsync(string pipeName)
        {
            // Each call builds a new handler and connection and returns them as an already
            // completed task. An unknown name throws synchronously rather than producing a faulted
            // task.
            IRpcConnection connection = null;
            switch (pipeName)
            {
                case Configuration.Constants.NamedPipes.RegisterPipeName:
                    connection = new ShimmedRpcClientConnection<RegisterRequest, RegisterResponse>(new RegisterHandler(_registrationService));
                    break;
                case Configuration.Constants.NamedPipes.SignPayloadPipeName:
                    connection = new ShimmedRpcClientConnection<SignPayloadRequest, SignPayloadResponse>(new SignPayloadHandler(_registrationService));
                    break;
                case GetComputerKeyHandler.PipeName:
                    connection = new ShimmedRpcClientConnection<GetComputerKeyRequest, GetComputerKeyResponse>(new GetComputerKeyHandler(_registrationService));
                    break;
                case CleanupRegistrationDataHandler.PipeName:
                    connection = new ShimmedRpcClientConnection<CleanupRegistrationDataRequest, CleanupRegistrationDataResponse>(new CleanupRegistrationDataHandler(_registrationService));
                    break;
                default:
                    throw new InvalidOperationException("Unsupported pipe type " + pipeName);
            }
            
            return Task.FromResult(connection);
        }
    }
}
