/*
 * JSON data contract with a "version" string and a "registered_scopes" string list; keys absent
 * from the JSON leave the matching property null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ObmeLia.Web
{
    [DataContract]
    public class CalriLiaStatusResponse
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }
        [DataMember(Name = "registered_scopes")]
        public List<string> RegisteredScopes { get; set; }
    }
}
