/*
 * Registration RPC request carrying three keys, each required both by the data contract and by
 * annotation validation with ValidStandardKey. It also has an optional flag,
 * "is_computer_public_key_missing", which stays false when absent from the input.
 */
using ObmeLia.DataAnnotations;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace ObmeLia.Communication.Rpc.Messages
{
    [DataContract]
    public class RegisterRequest
    {
        [Required]
        [ValidStandardKey]
        [DataMember(Name = "akey", IsRequired = true)]
        public string ApplicationKey { get; set; }

        [Required]
        [ValidStandardKey]
        [DataMember(Name = "ukey", IsRequired = true)]
        public string UserKey { get; set; }

        [Required]
        [ValidStandardKey]
        [DataMember(Name = "compkey", IsRequired = true)]
        public string ComputerKey { get; set; }

        [DataMember(Name = "is_computer_public_key_missing")]
        public bool IsComputerPublicKeyMissing { get; set; }
    }
}
