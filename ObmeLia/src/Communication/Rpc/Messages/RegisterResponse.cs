/*
 * Registration RPC reply. Its DataMember attributes give no Name, so members serialize under their
 * property names, unlike the other messages here.
 */
using System.Runtime.Serialization;
using ObmeLia.Utilities;

namespace ObmeLia.Communication.Rpc.Messages
{
    [DataContract]
    public class RegisterResponse : IRpcResponse
    {
        [DataMember]
        public string UserPublicKey { set; get; }

        [DataMember]
        public string ComputerPublicKey { set; get; }

        [DataMember]
        public string ErrorMessage { set; get; }
    }
}
