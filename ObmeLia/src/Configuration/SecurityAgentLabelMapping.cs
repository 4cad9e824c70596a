using ObmeLia.Logging;
using System.Linq;

namespace ObmeLia.Configuration
{
    /// <summary>
    /// Maps one security agent to the labels it has in the Controller API log, the Security Center
    /// and the status window.
    /// </summary>
    public class SecurityAgentLabelMapping
    {
        // The label written to the log file from the Controller API
        public string ApiLabel { get; }

        // The label displayed in the device list as a security agent in the Security Center
        public string SecurityCenterLabel { get; }

        // The label displayed to the end-user in the in-app status window
        public string AppVersionLabel { get; }

        // Whether or not the database label is an exact name match of the process or product name, impacting
        // the way we search the database for process and/or product name in the log file sent by the Controller.
        public bool IsExactNameMatch { get; }

        /// <summary>
        /// Stores the values as given. Nulls are not checked.
        /// </summary>
        public SecurityAgentLabelMapping(string apiLabel, string securityCenterLabel, string appVersionLabel,
            bool isExactNameMatch)
        {
            ApiLabel = apiLabel;
            SecurityCenterLabel = securityCenterLabel;
            AppVersionLabel = appVersionLabel;
            IsExactNameMatch = isExactNameMatch;
        }
    }
}
