/*
 * Sends requests to a separate local service over secure named-pipe connections and turns its
 * replies into return values or exceptions. Each public method opens a fresh connection on its own
 * pipe, sends one request, awaits one typed response and disposes the connection when the method
 * returns. No state is shared between calls beyond the connection factory. Register, SignPayload
 * and GetComputerKey signal failure by throwing InvalidOperationException with the response's
 * error message, while CleanupRegistrationData logs the failure and returns false.
 */
using Common.Logging;
using ObmeLia.Communication.Rpc;
using ObmeLia.Configuration;
using ObmeLia.Communication.Rpc.Messages;
using ObmeLia.Health;
using ObmeLia.Logging;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Every method follows the same connect, send, receive pattern, but each applies its own rule
    /// for which response fields mean failure.
    /// </summary>
    public class RpcClientService : IRpcClientService
    {
        private static ILog logger = LogManager.GetLogger<RpcClientService>();

        /// <summary>
        /// Supplies a new secure connection for every call; no connection is kept or reused between
        /// methods.
        /// </summary>
        private readonly IRpcConnectionFactory RpcConnectionFactory;

        public RpcClientService(IRpcConnectionFactory rpcConnectionFactory)
        {
            RpcConnectionFactory = rpcConnectionFactory;
        }

        /// <summary>
        /// Both public keys must come back non-empty; otherwise the response's error message,
        /// possibly empty, is thrown.
        /// </summary>
        public async Task<(string userPublicKey, string computerPublicKey)> Register(string akey, string ukey, string compkey, bool isComputerPublicKeyMissing)
        {
            using IRpcConnection connection = await RpcConnectionFactory.SecureConnectAsync(Constants.NamedPipes.RegisterPipeName);

            RegisterRequest request = new RegisterRequest
            {
                ApplicationKey = akey,
                UserKey = ukey,
                ComputerKey = compkey,
                IsComputerPublicKeyMissing = isComputerPublicKeyMissing
            };
            // Send must finish before Receive, since each connection carries one request followed
            // by one response.
            await connection.Send(request);

            RegisterResponse response = await connection.Receive<RegisterResponse>();
            // Unlike the other calls, an error message alongside both keys does not fail
            // registration.
            if (string.IsNullOrEmpty(response.UserPublicKey) || string.IsNullOrEmpty(response.ComputerPublicKey))
            {
                // When ErrorMessage is null, the exception falls back to the default
                // InvalidOperationException message.
                throw new InvalidOperationException(response.ErrorMessage);
            }

            return (response.UserPublicKey, response.ComputerPublicKey);
        }

        public async Task<ValnovanSecurePayloadSignatures> SignPayload(string akey, string ukey, byte[] unsignedPayload)
        {
            using IRpcConnection connection = await RpcConnectionFactory.SecureConnectAsync(Constants.NamedPipes.SignPayloadPipeName);

            // The payload goes over the wire as Base64 text inside the request.
            string unsignedPayloadBase64 = Convert.ToBase64String(unsignedPayload);
            SignPayloadRequest request = new SignPayloadRequest
            {
                ApplicationKey = akey,
                UserKey = ukey,
                UnsignedPayloadBase64 = unsignedPayloadBase64
            };
            await connection.Send(request);

            SignPayloadResponse response = await connection.Receive<SignPayloadResponse>();

            // For sign, ensure we receive at least a computer signature. user signature is optional
            if (!string.IsNullOrEmpty(response.ErrorMessage) || string.IsNullOrEmpty(response.ComputerSignatureBase64))
            {
                // Any non-empty error message fails the call, even when a computer signature did
                // come back.
                throw new InvalidOperationException(response.ErrorMessage);
            }

            // Both signatures are returned still Base64-encoded, and a missing user signature is
            // passed through as null or empty.
            return new ValnovanSecurePayloadSignatures
            {
                UserSignature = response.UserSignatureBase64,
                ComputerSignature = response.ComputerSignatureBase64
            };
        }

        public async Task<bool> CleanupRegistrationData(string akey, string ukey)
        {
            using IRpcConnection connection = await RpcConnectionFactory.SecureConnectAsync(Constants.NamedPipes.CleanupRegistrationDataPipeName);

            CleanupRegistrationDataRequest request = new CleanupRegistrationDataRequest
            {
                ApplicationKey = akey,
                UserKey = ukey
            };
            await connection.Send(request);

            CleanupRegistrationDataResponse response = await connection.Receive<CleanupRegistrationDataResponse>();
            // Failure is logged and returned as false rather than thrown; identifiers are redacted
            // before logging.
            if (!response.DidSucceed)
            {
                logger.Error($"Failure removing keys for key pair {LoggingUtilities.Redact(akey)}/{LoggingUtilities.Redact(ukey)}. Error: {response.ErrorMessage}");
            }

            // A failed cleanup raises no exception here, so callers must check this result to
            // notice it.
            return response.DidSucceed;
        }

        public async Task<string> GetComputerKey(string akey)
        {
            using IRpcConnection connection = await RpcConnectionFactory.SecureConnectAsync(Constants.NamedPipes.GetComputerKeyPipeName);

            GetComputerKeyRequest request = new GetComputerKeyRequest()
            {
                ApplicationKey = akey
            };
            await connection.Send(request);

            GetComputerKeyResponse response = await connection.Receive<GetComputerKeyResponse>();

            // For get compkey, ensure we receive a compkey and no error message
            if (!string.IsNullOrEmpty(response.ErrorMessage) || string.IsNullOrEmpty(response.ComputerKey))
            {
                throw new InvalidOperationException(response.ErrorMessage);
            }

            return response.ComputerKey;
        }
    }
}
