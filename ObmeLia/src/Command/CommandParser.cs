/*
 * Turns a launch URI into a validated command object. ParseUriString rejects non-HTTP(S) schemes,
 * merges the query string with any extra parameters, and takes the action from the host or, for
 * loopback hosts, from the first path segment. It then hands the merged parameters to the matching
 * per-action parser. Each parser reads its values by the key constants declared here, and the
 * built command goes through data-annotation validation before it is returned. Rejected input is
 * reported with ArgumentException.
 */
using ObmeLia.Communication;
using ObmeLia.DataAnnotations;
using ObmeLia.Logging;
using ObmeLia.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace ObmeLia.Command
{
    public static class CommandParser
    {
        /// <summary>
        /// Query-string keys read by the parsers below; a missing key reads as null from the
        /// collection.
        /// </summary>
        public const string StatusUriKey = "eh_status_url";
        public const string TransactionIDKey = "txid";
        public const string ServiceUriKey = "eh_service_url";
        public const string AKeyParamName = Configuration.Constants.PayloadSigning.AKeyParamName;
        public const string UKeyParamName = Configuration.Constants.PayloadSigning.UKeyParamName;
        public const string DesktopSessionKey = "desktop_session_key";
        public const string RegenDesktopSession = "regen_desktop_session";
        public const string ShowUIKey = "show";
        public const string FeatureIDUriKey = "fid";
        public const string CalriLiaCodeKey = "code";
        public const string HealthReportAction = "report";
        public const string StatusAction = "status";
        public const string FeatureAction = "feature";
        public const string CalriLiaAlertAction = "calrilia";
        public const string RegisterAction = "register";
        public const string BluetoothAdvertisementAction = "bluetooth-advertisement";
        public const string CallingProcessKey = Configuration.Constants.ProcessDetection.ProcessFileName;
        public const string CloseAppAction = "close";
        public const string NotifyUpdateAction = "notify_update";

        public static ICommand ParseUriString(Uri launchUri, Dictionary<string, string> additionalParams = null)
        {
            if (launchUri == null)
            {
                throw new ArgumentException("Error cannot process null Launch Uri", nameof(launchUri));
            }

            if (launchUri.Scheme != Uri.UriSchemeHttps && launchUri.Scheme != Uri.UriSchemeHttp)
            {
                throw new ArgumentException("Error Launch Uri has invalid scheme [" + launchUri.Scheme + "]", nameof(launchUri));
            }

            NameValueCollection queryParameters = HttpUtility.ParseQueryString(launchUri.Query);

            // Extra parameters are added, not substituted, so a key in both sources holds two
            // values that the indexer joins with a comma: txid=a in the query plus txid=b gives
            // "a,b", which then fails the GUID check.
            foreach (var param in additionalParams ?? new Dictionary<string, string>())
            {
                queryParameters.Add(param.Key, param.Value);
            }

            ICommand command;
            switch (ExtractActionFromHostOrPath(launchUri))
            {
                case HealthReportAction:
                    command = ParseHealthReportCommand(queryParameters, launchUri.Scheme);
                    break;
                case StatusAction:
                    command = ParseStatusCommand(queryParameters);
                    break;
                case CloseAppAction:
                    command = ParseCloseAppCommand(queryParameters);
                    break;
                case NotifyUpdateAction:
                    command = ParseNotifyUpdateCommand(queryParameters);
                    break;
                case FeatureAction:
                    command = ParseFeatureCommand(queryParameters);
                    break;
                default:
                    command = null;
                    break;
            }

            // Unknown actions end here; the message shows the host, which for loopback URIs is the
            // address rather than the path action.
            if (command == null)
            {
                throw new ArgumentException("Application Uri contains invalid action " + launchUri.Host);
            }

            AssertCommandValid(command);

            return command;
        }

        /// <summary>
        /// With validateAllProperties set to true, every validation attribute on the properties is
        /// checked, not only [Required]; the individual results are collected but left out of the
        /// thrown message.
        /// </summary>
        public static void AssertCommandValid(object request)
        {
            ValidationContext validationContext = new ValidationContext(request);
            List<ValidationResult> validationResults = new List<ValidationResult>();
            if (!Validator.TryValidateObject(request, validationContext, validationResults, true))
            {
                throw new ArgumentException("At least one property failed validation");
            }
        }

        private static string ExtractActionFromHostOrPath(Uri uri)
        {
            if (uri.Host == Configuration.Constants.UriHostLocalHost || uri.Host == Configuration.Constants.UriHostLocalHostName)
            {
                if (uri.Segments.Length > 1)
                {
                    return uri.Segments[1].Replace("/", "");
                }
                else
                {
                    throw new ArgumentException("Error Launch Uri needs a valid Path component [" + uri.AbsolutePath + "]");
                }
            }
            return uri.Host;
        }

        private static CloseAppCommand ParseCloseAppCommand(NameValueCollection queryParameters)
        {
            // A missing process_file_name gives a null file name, and the retry interval takes its
            // default.
            return new CloseAppCommand(queryParameters[CallingProcessKey]);
        }

        private static NotifyUpdateCommand ParseNotifyUpdateCommand(NameValueCollection queryParameters)
        {
            // The update notice needs no values, so the parameters are ignored.
            return new NotifyUpdateCommand();
        }

        private static StatusCommand ParseStatusCommand(NameValueCollection queryParameters)
        {
            string encodedStatusUri = queryParameters[StatusUriKey];
            Uri statusUri = null;
            // The Uri constructor throws for a missing (null) or relative value, so both cases
            // leave through this catch, wrapped with the original exception as the inner
            // exception.
            try
            {
                statusUri = new Uri(encodedStatusUri);
            }
            catch (Exception e)
            {
                throw new ArgumentException("Status Uri provided is not valid\nMessage: " + e.Message, "launchUri.statusUri", e);
            }

            if (statusUri == null)
            {
                throw new ArgumentException("Error: Launch Uri must contain a status uri component");
            }

            return new StatusCommand(statusUri);
        }

        private static FeatureCommand ParseFeatureCommand(NameValueCollection queryParameters)
        {
            string featureID = queryParameters[FeatureIDUriKey];

            // An absent or empty fid is rejected; any other string passes unchecked.
            if (string.IsNullOrEmpty(featureID))
            {
                throw new ArgumentException("Feature ID is a required parameter in the Status Uri", "statusUri.featureID");
            }

            return new FeatureCommand(featureID);
        }

        private static HealthReportCommand ParseHealthReportCommand(NameValueCollection queryParameters, string scheme)
        {
            string txidString = queryParameters[TransactionIDKey];
            string healthReportUriString = queryParameters[ServiceUriKey];
            // Absent keys become empty strings here, while the desktop session key stays null.
            string akey = queryParameters[AKeyParamName] ?? "";
            string ukey = queryParameters[UKeyParamName] ?? "";
            string desktopSessionKey = queryParameters[DesktopSessionKey];
            string regenDesktopSessionStr = queryParameters[RegenDesktopSession];

            Guid txid;
            // Both a missing txid and a value Guid.TryParse cannot read end here; the out value is
            // used only after a successful parse.
            if (string.IsNullOrEmpty(txidString) || !Guid.TryParse(txidString, out txid))
            {
                throw new ArgumentException("transaction ID is not valid: " + txidString);
            }

            Uri healthReportUri;
            // Only absolute URIs pass. The host must then pass the Valnovan check before a command is
            // built.
            if (string.IsNullOrEmpty(healthReportUriString) || !Uri.TryCreate(healthReportUriString, UriKind.Absolute, out healthReportUri))
            {
                throw new ArgumentException("Service Uri provided is not valid: " + healthReportUriString);
            }
            if (healthReportUri != null && !WebUtilities.IsValidValnovanUri(healthReportUri))
            {
                throw new ArgumentException("Service Uri provided is not a valid valnovan uri: " + healthReportUriString);
            }

            // The launch URI's own scheme, http or https, is passed to
            // CommunicationScheme.FromString and stored in the command.
            CommunicationScheme communicationScheme = CommunicationScheme.FromString(scheme);

            // The origin and browser details are optional and unchecked; each is null when its key
            // is absent.
            string httpOrigin = queryParameters[Configuration.Constants.RequestValidation.HttpOrigin];
            string browserLabel = queryParameters[Configuration.Constants.ProcessDetection.BrowserLabel];
            string browserVersion = queryParameters[Configuration.Constants.ProcessDetection.BrowserVersion];
            string browserProcessName = queryParameters[Configuration.Constants.ProcessDetection.BrowserProcessName];
            string browserProcessOwner = queryParameters[Configuration.Constants.ProcessDetection.BrowserProcessOwner];
            string callingProcessFileName = queryParameters[CallingProcessKey];

            // Only the exact lowercase string "true" turns regeneration on; "True" or "1" gives
            // false.
            bool regenDesktopSession = regenDesktopSessionStr == "true";
            
            // ParseUriString still runs AssertCommandValid on this command after it returns.
            return new HealthReportCommand(healthReportUri, txid, communicationScheme, httpOrigin, browserLabel, browserVersion, browserProcessName, browserProcessOwner, callingProcessFileName, akey, ukey, desktopSessionKey, regenDesktopSession);
        }
    }
}
