/*
 * Describes a registration request as a DataContract whose serialized members use the names akey,
 * ukey, compkey, is_computer_public_key_missing, txid and url. The three keys carry [Required] and
 * [ValidStandardKey] attributes for data-annotation validation such as
 * CommandParser.AssertCommandValid, while Validate checks only the URL. Browser details and origin
 * are marked to stay out of the serialized form.
 */
using ObmeLia.DataAnnotations;
using ObmeLia.Logging;
using ObmeLia.Utilities;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace ObmeLia.Command
{
    [DataContract]
    public class RegisterCommand : IPostCommand
    {
        [IgnoreDataMember]
        public CommandType Type => CommandType.Register;

        [Required]
        [ValidStandardKey]
        [DataMember(Name = Configuration.Constants.PayloadSigning.AKeyParamName, IsRequired = true)]
        public string AccountKey { get; internal set; }

        [Required]
        [ValidStandardKey]
        [DataMember(Name = Configuration.Constants.PayloadSigning.UKeyParamName, IsRequired = true)]
        public string UserKey { get; internal set; }

        [Required]
        [ValidStandardKey]
        [DataMember(Name = "compkey", IsRequired = true)]
        public string ComputerKey { get; internal set; }

        /// <summary>
        /// Not marked required, so a payload without it leaves the flag false.
        /// </summary>
        [DataMember(Name = "is_computer_public_key_missing")]
        public bool IsComputerPublicKeyMissing { get; internal set; }

        /// <summary>
        /// IsRequired makes deserialization fail when txid or url is absent from the payload.
        /// </summary>
        [DataMember(Name = "txid", IsRequired = true)]
        public Guid TransactionId { get; internal set; }
        
        [DataMember(Name = "url", IsRequired = true)]
        public Uri Url { get; internal set; }

        /// <summary>
        /// The constructor never sets the browser properties, so they stay null unless assigned
        /// within the assembly.
        /// </summary>
        [IgnoreDataMember]
        public string BrowserLabel { get; internal set; }

        [IgnoreDataMember]
        public string BrowserVersion { get; internal set; }

        [IgnoreDataMember]
        public string BrowserProcessName { get; internal set; }

        [IgnoreDataMember]
        public string HttpOrigin { get; internal set; }

        public RegisterCommand(string akey, string ukey, string compkey, bool isComputerPublicKeyMissing, Guid txid, Uri url, string httpOrigin = null)
        {
            AccountKey = akey;
            UserKey = ukey;
            ComputerKey = compkey;
            IsComputerPublicKeyMissing = isComputerPublicKeyMissing;
            TransactionId = txid;
            Url = url;
            HttpOrigin = httpOrigin;
        }

        /// <summary>
        /// Throws when the URL's host does not pass the Valnovan URI check.
        /// </summary>
        public void Validate()
        {
            if (!WebUtilities.IsValidValnovanUri(Url))
            {
                throw new ArgumentException("URL is not a valid Valnovan URL");
            }
        }
    }
}
