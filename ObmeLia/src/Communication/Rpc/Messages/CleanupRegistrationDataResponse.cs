/*
 * Data contract for the cleanup RPC reply, carrying a success flag and an error message under
 * snake_case member names.
 */
using System.Runtime.Serialization;

namespace ObmeLia.Communication.Rpc.Messages
{
    [DataContract]
    public class CleanupRegistrationDataResponse : IRpcResponse
    {
        [DataMember(Name = "did_succeed")]
        public bool DidSucceed { set; get; }

        [DataMember(Name = "error_message")]
        public string ErrorMessage { set; get; }
    }
}
