/*
 * Data contract for a computer key request, holding only the application key under "akey".
 */
using System.Runtime.Serialization;

namespace ObmeLia.Communication.Rpc.Messages
{
    [DataContract]
    public class GetComputerKeyRequest
    {
        [DataMember(Name = "akey")]
        public string ApplicationKey { set; get; }
    }
}
