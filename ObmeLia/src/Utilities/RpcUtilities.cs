/*
 * Sends an error reply over an RPC connection as a best-effort extension method.
 */
using ObmeLia.Communication.Rpc;
using ObmeLia.Communication.Rpc.Messages;
using System;
using System.Threading.Tasks;
using Common.Logging;

namespace ObmeLia.Utilities
{
    public static class RpcUtilities
    {
        public static async Task SendErrorResponse<TResponse>(
            this IRpcConnection connection,
            string message,
            ILog logger,
            Func<TResponse, TResponse> responseCustomizer = null)
            where TResponse : class, IRpcResponse, new()
        {
            // The empty catch swallows any failure from logging, the customizer or Send, so
            // awaiting this never throws; the customizer's return value replaces the response,
            // which lets it set fields beyond ErrorMessage.
            try
            {
                logger.Error(message);

                TResponse response = new TResponse() { ErrorMessage = message };
                if (responseCustomizer != null)
                {
                    response = responseCustomizer(response);
                }

                await connection.Send(response);
            }
            catch
            {
            }
        }
    }
}
