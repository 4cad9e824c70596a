/*
 * Carries a Bluetooth advertisement request as a data contract with two required string members,
 * service_uuid and encrypted_payload, and reports its command type as BluetoothAdvertisement
 * without serializing it.
 */
using System;
using System.Runtime.Serialization;

namespace ObmeLia.Command
{
    [DataContract]
    public class BluetoothAdvertisementCommand : IPostCommand
    {
        [IgnoreDataMember]
        public CommandType Type
        {
            get
            {
                return CommandType.BluetoothAdvertisement;
            }
        }

        [DataMember(Name = "service_uuid", IsRequired = true)]
        public string ServiceId { get; internal set; }

        [DataMember(Name = "encrypted_payload", IsRequired = true)]
        public string EncryptedPayload { get; internal set; }

        public BluetoothAdvertisementCommand(string serviceId, string encryptedPayload)
        {
            ServiceId = serviceId;
            EncryptedPayload = encryptedPayload;
        }

        /// <summary>
        /// The service id is checked before the payload, so when both are missing the service-id
        /// error is thrown; an empty string satisfies the data-contract requirement that the member
        /// be present but fails here.
        /// </summary>
        public void Validate()
        {
            if (string.IsNullOrEmpty(ServiceId))
            {
                throw new ArgumentException("Bluetooth advertisement must contain a service uuid");
            }

            if (string.IsNullOrEmpty(EncryptedPayload))
            {
                throw new ArgumentException("Bluetooth advertisement must contain an encrypted payload");
            }
        }
    }
}
