using System;
using System.Threading.Tasks;
using Common.Logging;
using ObmeLia.Communication.Rpc.Messages;
using ObmeLia.Utilities.Services;
using ObmeLia.Utilities;

namespace ObmeLia.Communication.Rpc.Handlers
{
    /// <summary>
    /// Signs the decoded payload with the user key, when one exists for the key pair, and always
    /// with the computer key; signatures are returned as Base64 and failures are sent back as error
    /// responses instead of being thrown.
    /// </summary>
    public class SignPayloadHandler : IRpcHandler
    {
        private static ILog logger = LogManager.GetLogger<SignPayloadHandler>();

        private readonly IRegistrationService RegistrationService;

        public SignPayloadHandler(IRegistrationService registrationService)
        {
            RegistrationService = registrationService;
        }

        public async Task Handle(IRpcConnection connection)
        {
            try
            {
                var request = await connection.Receive<SignPayloadRequest>();

                var akey = request.ApplicationKey;
                var ukey = request.UserKey;

                if (string.IsNullOrEmpty(akey) || string.IsNullOrEmpty(request.UnsignedPayloadBase64))
                {
                    throw new ArgumentException("Error: missing parameters from request");
                }

                // The signatures cover the decoded bytes, not the Base64 text.
                byte[] payload = Convert.FromBase64String(request.UnsignedPayloadBase64);
                var response = new SignPayloadResponse();

                // The user signature is optional; without a user key only the computer signs.
                if (RegistrationService.HasSigningKey(akey, ukey))
                {
                    response.UserSignatureBase64 = Convert.ToBase64String(RegistrationService.Sign(akey, ukey, payload));
                }
                response.ComputerSignatureBase64 = Convert.ToBase64String(RegistrationService.SignAsComputer(akey, payload));

                logger.Info("Payload signed successfully, sending response back to client");
                await connection.Send(response);
            }
            catch (Exception ex)
            {
                await connection.SendErrorResponse<SignPayloadResponse>(ex.Message, logger, null);
            }
        }
    }
}
