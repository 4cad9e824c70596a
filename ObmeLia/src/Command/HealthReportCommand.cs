/*
 * Holds the parameters of a health report request: the data-contract members (service URL,
 * transaction id, the two keys and the desktop-session values) take part in serialization, while
 * the browser and communication details are marked ignored and stay local to the object. The
 * constructor copies all thirteen arguments without checks; Validate is where the transaction id
 * and service URI are enforced.
 */
using ObmeLia.Communication;
using ObmeLia.Utilities;
using System;
using System.Runtime.Serialization;

namespace ObmeLia.Command
{
    [DataContract]
    public class HealthReportCommand : IPostCommand
    {
        [DataMember(Name = "eh_service_url")]
        public Uri ServiceUri { get; internal set; }

        /// <summary>
        /// Nullable, so a txid absent from the input deserializes as null, which Validate rejects.
        /// </summary>
        [DataMember(Name = "txid")]
        public Guid? TransactionID { get; internal set; }

        [DataMember(Name = "akey")]
        public string AKey { get; internal set; }

        [DataMember(Name = "ukey")]
        public string UKey { get; internal set; }
        [IgnoreDataMember]
        public CommandType Type
        {
            get
            {
                return CommandType.Report;
            }
        }

        [IgnoreDataMember]
        public CommunicationScheme CommunicationScheme { get; internal set; }

        [IgnoreDataMember]
        public string HttpOrigin { get; internal set; }

        [IgnoreDataMember]
        public string BrowserLabel { get; internal set; }

        [IgnoreDataMember]
        public string BrowserVersion { get; internal set; }

        [IgnoreDataMember]
        public string BrowserProcessName { get; internal set; }

        [IgnoreDataMember]
        public string BrowserProcessOwner { get; internal set; }

        [IgnoreDataMember]
        public string BrowserFilename { get; internal set; }

        [DataMember(Name = "desktop_session_key")]
        public string DesktopSessionKey { get; internal set; }

        /// <summary>
        /// Not marked required, so a missing regen_desktop_session leaves the default false.
        /// </summary>
        [DataMember(Name = "regen_desktop_session")]
        public bool RegenDesktopSession { get; internal set; }

        public HealthReportCommand(Uri serviceUri,
            Guid? transactionId,
            CommunicationScheme communicationScheme,
            string httpOrigin,
            string browserLabel,
            string browserVersion,
            string browserProcessName,
            string browserProcessOwner,
            string browserFilename,
            string akey,
            string ukey,
            string desktopSessionKey,
            bool regenDesktopSession)
        {
            ServiceUri = serviceUri;
            TransactionID = transactionId;
            CommunicationScheme = communicationScheme;
            HttpOrigin = httpOrigin;
            BrowserLabel = browserLabel;
            BrowserVersion = browserVersion;
            BrowserProcessName = browserProcessName;
            BrowserProcessOwner = browserProcessOwner;
            BrowserFilename = browserFilename;
            AKey = akey;
            UKey = ukey;
            DesktopSessionKey = desktopSessionKey;
            RegenDesktopSession = regenDesktopSession;
        }

        /// <summary>
        /// The transaction id is checked first, then the service URI; IsValidValnovanUri receives
        /// no host list here, so it applies WebUtilities.AllowedHosts and also demands an absolute
        /// https URI.
        /// </summary>
        public void Validate()
        {
            if (!TransactionID.HasValue)
            {
                throw new ArgumentException("transaction ID is not valid");
            }

            if (ServiceUri == null || !WebUtilities.IsValidValnovanUri(ServiceUri))
            {
                // With a null ServiceUri the null-conditional yields null and the message ends
                // after the colon; only the path, not the host, appears in it.
                throw new ArgumentException("Service Uri provided is not valid: " + ServiceUri?.AbsolutePath);
            }
        }
    }
}
