/*
 * Pairs Base64 payload text with its signatures. The second constructor builds the signatures
 * object from separate user and computer signature strings.
 */
using System.Runtime.Serialization;

namespace ObmeLia.Health
{
    [DataContract]
    public class ValnovanSecurePayload : SecurePayload<ValnovanSecurePayloadSignatures>
    {
        public ValnovanSecurePayload(string payloadData, ValnovanSecurePayloadSignatures signatures)
            : base(payloadData, signatures)
        {
        }

        public ValnovanSecurePayload(string payloadData, string userSignature, string computerSignature)
            : base(payloadData, new ValnovanSecurePayloadSignatures { UserSignature = userSignature, ComputerSignature = computerSignature})
        {
        }
    }
}
