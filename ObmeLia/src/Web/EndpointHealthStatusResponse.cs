/*
 * Data contracts for a JSON health reply: a top-level "stat" string and a "response" object
 * holding failures, a helpdesk message, a required version and remediation messages. Keys absent
 * from the JSON leave the matching property null, and RemediationMessages holds arbitrary JSON
 * values typed as Object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ObmeLia.Web
{
    [DataContract]
    public class EndpointHealthStatusResponse
    {
        [DataMember(Name = "stat")]
        public string Stat { get; set; }
        [DataMember(Name = "response")]
        public StatusObject Status { get; set; }
    }

    [DataContract]
    public class StatusObject
    {
        [DataMember(Name = "failures")]
        public List<string> Failures { get; set; }
        [DataMember(Name = "helpdesk_message")]
        public string HelpdeskMessage { get; set; }
        [DataMember(Name = "required_version")]
        public string RequiredVersion { get; set; }
        [DataMember(Name = "remediation_messages")]
        public Dictionary<string, Object> RemediationMessages { get; set; }
    }
}
