/*
 * Serves one RPC exchange that removes stored registration keys. It receives a
 * CleanupRegistrationDataRequest, requires both keys to be non-blank, asks the registration
 * service to remove the pair, and replies with DidSucceed true. Any exception turns into an error
 * response whose DidSucceed the supplied callback sets to false. This includes a failed receive,
 * the parameter check and a removal failure.
 */
using System.Linq;
using System.Threading.Tasks;
using Common.Logging;
using ObmeLia.Communication.Rpc.Messages;
using ObmeLia.Logging;
using ObmeLia.Utilities;
using ObmeLia.Utilities.Services;

namespace ObmeLia.Communication.Rpc.Handlers
{
    internal class CleanupRegistrationDataHandler : IRpcHandler
    {
        private static ILog logger = LogManager.GetLogger<CleanupRegistrationDataHandler>();

        /// <summary>
        /// Exposed as a constant so the shimmed connection factory can use it as a switch case
        /// label when choosing this handler.
        /// </summary>
        public const string PipeName = Configuration.Constants.NamedPipes.CleanupRegistrationDataPipeName;

        private readonly IRegistrationService registrationService;

        public CleanupRegistrationDataHandler(IRegistrationService registrationService)
        {
            this.registrationService = registrationService;
        }

        public async Task Handle(IRpcConnection connection)
        {
            try
            {
                var request = await connection.Receive<CleanupRegistrationDataRequest>();

                var akey = request.ApplicationKey;
                var ukey = request.UserKey;

                // check paramters
                if (new[] {akey, ukey}
                    .Any(field => string.IsNullOrWhiteSpace(field)))
                {
                    throw new System.ArgumentException("Missing parameters from request");
                }

                logger.Info($"Removing stored keys for key pair {LoggingUtilities.Redact(akey)}/{LoggingUtilities.Redact(ukey)}");
                registrationService.RemoveKeys(akey, ukey);
                logger.Info("Keys succesfully removed. sending success response to client");

                var response = new CleanupRegistrationDataResponse()
                {
                    DidSucceed = true
                };

                await connection.Send(response);
            }
            catch (System.Exception ex)
            {
                // The lambda marks the response built for the error as failed, so the client sees
                // DidSucceed false alongside the message.
                await connection.SendErrorResponse<CleanupRegistrationDataResponse>(
                    ex.Message,
                    logger: logger,
                    (CleanupRegistrationDataResponse response) =>
                    {
                        response.DidSucceed = false;
                        return response;
                    });
            }
        }
    }
}
