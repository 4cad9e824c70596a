/*
 * Data contract for the computer key reply: the key as "compkey" plus an error message used on
 * failure.
 */
using System.Runtime.Serialization;

namespace ObmeLia.Communication.Rpc.Messages
{
    [DataContract]
    public class GetComputerKeyResponse : IRpcResponse
    {
        [DataMember(Name = "compkey")]
        public string ComputerKey { set; get; }

        [DataMember(Name = "error_message")]
        public string ErrorMessage { set; get; }
    }
}
