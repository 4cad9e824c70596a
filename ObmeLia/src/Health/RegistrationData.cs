using System.Runtime.Serialization;

namespace ObmeLia.Health
{
    /// <summary>
    /// Wraps encrypted computer health report with information
    /// required for EPKORS to register the computer
    /// </summary>
    [DataContract]
    public class RegistrationData : HealthCheckData
    {
        /// <summary>
        /// Copies the health data through the base constructor and adds the keys for registration.
        /// ComputerKey is set on the base report, so the registration payload carries the compkey
        /// passed in.
        /// </summary>
        public RegistrationData(string transactionId, string computerUserPublicKey, string computerPublicKey, string computerKey, string userKey, IHealthCheckData healthCheckData)
            : base(transactionId, null, null, null, healthCheckData)
        {
            ComputerUserPublicKey = computerUserPublicKey;
            ComputerPublicKey = computerPublicKey;
            ComputerKey = computerKey;
            UserKey = userKey;
        }

        /// <summary>
        /// User's per-process private key, which encrypts the
        /// entire payload and contains the public key CompPubKey_Uproc
        /// </summary>
        [DataMember(Name = "computer_user_public_key")]
        public string ComputerUserPublicKey { get; set; }

        /// <summary>
        /// Computer's per-device private key, which is used to
        /// encrypt the per-process private key and contains the
        /// public key CompPub_Udev.
        /// </summary>
        [DataMember(Name = "computer_public_key")]
        public string ComputerPublicKey { get; set; }

        /// <summary>
        /// User's ukey for Valnovan server
        /// </summary>
        [DataMember(Name = "ukey")]
        public string UserKey { get; set; }
    }

}
