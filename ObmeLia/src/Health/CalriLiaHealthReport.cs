/*
 * Turns a CalriLia status into a report. A null status gives a disabled feature and an empty list.
 * Otherwise the feature is marked enabled and the registered scopes are copied, serialized as
 * connected_hostnames.
 */
using ObmeLia.Web;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ObmeLia.Health
{
    [DataContract]
    public class CalriLiaHealthReport
    {
        [DataMember(Name = "feature_enabled")]
        public bool FeatureEnabled;

        [DataMember(Name = "connected_hostnames")]
        public List<string> RegisteredScopes;

        public CalriLiaHealthReport(CalriLiaStatus status)
        {
            if (status == null)
            {
                FeatureEnabled = false;
                RegisteredScopes = new List<string>();
            }
            else
            {
                FeatureEnabled = true;
                // FindAll returns a new list that leaves out empty-string entries, e.g. ["a", "",
                // "b"] becomes ["a", "b"].
                RegisteredScopes = status.Status.RegisteredScopes.FindAll(scope => scope != "");
            }
        }
    }
}
