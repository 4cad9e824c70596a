using ObmeLia.Health;
using System.Threading.Tasks;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Calls to the registration server. Register returns the user's and the computer's public
    /// keys together, and callers should keep them as a pair.
    /// </summary>
    public interface IRpcClientService
    {
        /// <summary>
        /// Enroll a user with the given account key, user key, and computer public key
        /// </summary>
        Task<(string userPublicKey, string computerPublicKey)> Register(string akey, string ukey, string compkey, bool isComputerPublicKeyMissing);

        /// <summary>
        /// The payload is sent unsigned; the server returns the signatures.
        /// </summary>
        Task<ValnovanSecurePayloadSignatures> SignPayload(string akey, string ukey, byte[] unsignedPayload);

        Task<bool> CleanupRegistrationData(string akey, string ukey);

        Task<string> GetComputerKey(string akey);
    }
}
