/*
 * Signing RPC reply carrying the user and computer signatures as Base64 strings under snake_case
 * names, plus an error message field for failures.
 */
using System.Runtime.Serialization;

namespace ObmeLia.Communication.Rpc.Messages
{
    [DataContract]
    public class SignPayloadResponse : IRpcResponse
    {
        [DataMember(Name = "user_signature")]
        public string UserSignatureBase64 { set; get; }

        [DataMember(Name = "computer_signature")]
        public string ComputerSignatureBase64 { set; get; }

        [DataMember(Name = "error_message")]
        public string ErrorMessage { set; get; }
    }
}
