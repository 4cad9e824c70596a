/*
 * Data contract for a cleanup RPC request; both keys serialize as "akey" and "ukey" and are marked
 * required.
 */
using System.Runtime.Serialization;

namespace ObmeLia.Communication.Rpc.Messages
{
    [DataContract]
    public class CleanupRegistrationDataRequest
    {
        [DataMember(Name = "akey", IsRequired = true)]
        public string ApplicationKey { set; get; }

        [DataMember(Name = "ukey", IsRequired = true)]
        public string UserKey { set; get; }
    }
}
