/*
 * Signing RPC request holding the two keys and the payload to sign, sent as a Base64 string under
 * "payload"; no member is marked required.
 */
using System.Runtime.Serialization;

namespace ObmeLia.Communication.Rpc.Messages
{
    [DataContract]
    public class SignPayloadRequest
    {
        [DataMember(Name = "akey")]
        public string ApplicationKey { set; get; }

        [DataMember(Name = "ukey")]
        public string UserKey { set; get; }

        [DataMember(Name = "payload")]
        public string UnsignedPayloadBase64 { set; get; }
    }
}
