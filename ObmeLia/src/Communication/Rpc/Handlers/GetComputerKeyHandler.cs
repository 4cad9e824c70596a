/*
 * Serves one RPC exchange that returns a decrypted computer key. It receives a
 * GetComputerKeyRequest, requires a non-empty application key, and asks the registration service
 * to retrieve and decrypt the key. It sends the key back in a GetComputerKeyResponse. IOException
 * is answered with a fixed "Computer key not found" message, and every other exception passes its
 * own message.
 */
using System;
using System.IO;
using System.Linq;
using System.IO.Pipes;
using System.Threading.Tasks;
using Common.Logging;
using ObmeLia.Communication.Rpc.Messages;
using ObmeLia.Utilities.Services;
using ObmeLia.Utilities;
using ObmeLia.Logging;

namespace ObmeLia.Communication.Rpc.Handlers
{
    public class GetComputerKeyHandler : IRpcHandler
    {
        private static ILog logger = LogManager.GetLogger<GetComputerKeyHandler>();

        public const string PipeName = Configuration.Constants.NamedPipes.GetComputerKeyPipeName;

        private readonly IRegistrationService RegistrationService;

        public GetComputerKeyHandler(IRegistrationService registrationService)
        {
            RegistrationService = registrationService;
        }

        public async Task Handle(IRpcConnection connection)
        {
            try
            {
                var request = await connection.Receive<GetComputerKeyRequest>();
                
                var akey = request.ApplicationKey;

                // IsNullOrEmpty, unlike the whitespace test in the cleanup handler, lets a key of
                // only spaces through to the service.
                if (string.IsNullOrEmpty(akey))
                {
                    throw new ArgumentException("Error: missing parameters from request");
                }
                
                var computerKey = RegistrationService.RetrieveAndDecryptCompkey(akey);
                var response = new GetComputerKeyResponse()
                {
                    ComputerKey = computerKey
                };

                logger.Info("Computer key decrypted successfully, sending response back to client");
                await connection.Send(response);
            }
            catch (IOException)
            {
                // This catch must stay ahead of the general Exception catch; in the reverse order
                // the code would not compile.
                await connection.SendErrorResponse<GetComputerKeyResponse>("Computer key not found", logger, null);
            }
            catch (Exception ex)
            {
                await connection.SendErrorResponse<GetComputerKeyResponse>(ex.Message, logger, null);
            }
        }
    }
}
