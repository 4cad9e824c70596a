using System;
using System.Threading.Tasks;
using Common.Logging;
using ObmeLia.Command;
using ObmeLia.Communication.Rpc.Messages;
using ObmeLia.Utilities.Services;
using ObmeLia.Utilities;
using ObmeLia.Logging;

namespace ObmeLia.Communication.Rpc.Handlers
{
    /// <summary>
    /// Creates the user signing key, gets or creates the computer signing key and stores the
    /// encrypted compkey for a key pair, then returns both public keys as PEM; failures are sent
    /// back as error responses instead of being thrown.
    /// </summary>
    public class RegisterHandler : IRpcHandler
    {
        private static ILog logger = LogManager.GetLogger<RegisterHandler>();

        private readonly IRegistrationService RegistrationService;

        public RegisterHandler(IRegistrationService registrationService)
        {
            RegistrationService = registrationService;
        }

        public async Task Handle(IRpcConnection connection)
        {
            try
            {
                var request = await connection.Receive<RegisterRequest>();

                // All three keys must be present and pass their ValidStandardKey check.
                CommandParser.AssertCommandValid(request);

                var akey = request.ApplicationKey;
                var ukey = request.UserKey;

                logger.Info($"Creating keys for key pair {LoggingUtilities.Redact(akey)}/{LoggingUtilities.Redact(ukey)}");
                var userPublicKey = RegistrationService.CreateUserSigningKey(akey, ukey);
                var computerPublicKey = RegistrationService.GetOrCreateValnovanComputerSigningKey(akey, request.IsComputerPublicKeyMissing);
                RegistrationService.EncryptAndStoreCompkey(akey, request.ComputerKey);

                var response = new RegisterResponse()
                {
                    UserPublicKey = userPublicKey,
                    ComputerPublicKey = computerPublicKey
                };

                logger.Info("Keys created successfully, sending response back to client");
                await connection.Send(response);
            }
            catch (Exception ex)
            {
                await connection.SendErrorResponse<RegisterResponse>(ex.Message, logger, null);
            }
        }
    }
}
