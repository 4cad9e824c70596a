/*
 * Holds the two signatures returned by SignPayload, serialized under the keys user_signature and
 * computer_signature.
 */
using System.Runtime.Serialization;

namespace ObmeLia.Health
{
    [DataContract]
    public class ValnovanSecurePayloadSignatures
    {
        public ValnovanSecurePayloadSignatures()
        {
        }

        [DataMember(Name = "user_signature")]
        public string UserSignature;

        [DataMember(Name = "computer_signature")]
        public string ComputerSignature;
    }
}
