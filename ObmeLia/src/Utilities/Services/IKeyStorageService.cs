using System.Collections.Generic;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Named byte storage. Callers need the same name for StoreKey, RetrieveKey and DeleteKeys, and
    /// must not assume the stored bytes match the input, since implementations may encrypt them.
    /// </summary>
    public interface IKeyStorageService
    {
        /// <summary>
        /// Stores an array of bytes with a friendly name so it can be
        /// retrieved later via the RetrieveKey method. Implementations
        /// are free to encrypt the data with an OS-provided encryption
        /// service.
        /// </summary>
        /// <param name="name">The friendly name used to retrieve the data later</param>
        /// <param name="bytes">The byte array that is the key to be stored</param>
        void StoreKey(string name, byte[] bytes);

        /// <summary>
        /// Retrieves an array of bytes with a friendly name
        /// that was previously stored with StoreKey.
        /// </summary>
        /// <param name="name">The name passed to StoreKey</param>
        /// <returns>The byte array stored in StoreKey</returns>
        byte[] RetrieveKey(string name);

        /// <summary>
        /// Deletes the keys with the passed in names
        /// </summary>
        /// <param name="names">The names of the keys to delete</param>
        void DeleteKeys(IEnumerable<string> names);

        /// <summary>
        /// Tries to retrieve the key with the given name
        /// </summary>
        /// <returns>Returns the value of the key with the given name
        /// or null if no key with that name could be found</returns>
        byte[] TryRetrieveKey(string name);
    }
}
