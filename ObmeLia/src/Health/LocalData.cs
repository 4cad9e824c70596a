using System.Runtime.Serialization;

namespace ObmeLia.Health
{
    /// <summary>
    /// Local data collected about user/machine interacting with the device.
    /// </summary>
    [DataContract]
    public class LocalData : ILocalData
    {
        /// <summary>
        /// Salt value for this user
        /// </summary>
        [DataMember(Name = "salt")]
        public string Salt { get; set; }

        /// <summary>
        /// Localdata constructor
        /// </summary>
        public LocalData(string salt = null)
        {
            // A null salt is allowed, and the serializer then writes the member as null.
            this.Salt = salt;
        }
    }
}
