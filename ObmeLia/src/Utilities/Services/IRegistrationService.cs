using System;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Manages per-user signing keys, the computer key and the encrypted device id. User keys are
    /// identified by the akey and ukey pair, while computer keys use akey alone, so both must be
    /// passed the same way when creating, signing and removing.
    /// </summary>
    public interface IRegistrationService
    {
        /// <summary>
        /// Check if we have a signing key for the user, return true/false
        /// </summary>
        /// <param name="akey">Valnovan client's account identifier for our application</param>
        /// <param name="ukey">Valnovan Client's user identifier</param>
        /// <returns>True/False if has signing key</returns>
        bool HasSigningKey(string akey, string ukey);

        /// <summary>
        /// Create a signing key
        /// </summary>
        /// <param name="akey">Valnovan client's account identifier for our application</param>
        /// <param name="ukey">Valnovan Client's user identifier</param>
        /// <returns>Public key</returns>
        string CreateUserSigningKey(string akey, string ukey);

        /// <summary>
        /// Gets or creates a signing key for the current computer. Stores the key for future retrieval.
        /// </summary>
        /// <param name="akey">Valnovan client's account identifier for our application</param>
        /// <returns>Public key as X.509 encoded in PEM format</returns>
        string GetOrCreateValnovanComputerSigningKey(string akey, bool isComputerPublicKeyMissing);

        /// <summary>
        /// Remove keys associated with the computer and Valnovan device
        /// </summary>
        void RemoveValnovanComputerKeys(string akey);

        /// <summary>
        /// Signs the given data with the stored private key
        /// </summary>
        /// <param name="akey">Valnovan client's account identifier for our application</param>
        /// <param name="ukey">Valnovan Client's user identifier</param>
        /// <param name="dataToSign">Data to sign</param>
        /// <returns>Signed data</returns>
        byte[] Sign(string akey, string ukey, byte[] dataToSign);

        /// <summary>
        /// Signs the given string with the stored private key
        /// </summary>
        /// <param name="akey">Valnovan client's account identifier for our application</param>
        /// <param name="ukey">Valnovan Client's user identifier</param>
        /// <param name="stringToSign">String to sign</param>
        /// <returns>Signed string</returns>
        byte[] Sign(string akey, string ukey, string stringToSign);

        /// <summary>
        /// Signs the given data using TPM computer key
        /// </summary>
        /// <param name="akey">Valnovan client's account identifier for our application</param>
        /// <param name="dataToSign">Data to sign</param>
        byte[] SignAsComputer(string akey, byte[] dataToSign);

        /// <summary>
        /// For a given user, stores the computer key in the user's signed security block.
        /// </summary>
        /// <param name="akey">Valnovan client's account identifier for our application</param>
        /// <param name="compkey">The computer key to encrypt and store</param>
        void EncryptAndStoreCompkey(string akey, string compkey);

        /// <summary>
        /// For a given user, reads the user's signed security block and returns the decrypted compkey.
        /// </summary>
        /// <param name="akey">Valnovan client's account identifier for our application</param>
        /// <returns>Decrypted computer key</returns>
        string RetrieveAndDecryptCompkey(string akey);

        /// <summary>
        /// For a given user, stores the encrypted valnovan device ID in the user's signed security block.
        /// Encryption via TPM-based computer key.
        /// </summary>
        /// <param name="ztnaId">Zero Trust Network Access user identifier</param>
        /// <param name="orgId">Zero Trust Network Access organization identifier</param>
        /// <param name="valnovanDeviceId">Valnovan device identifier to be encrypted and stored</param>
        void EncryptAndStoreValnovanDeviceId(string ztnaId, int orgId, string valnovanDeviceId);

        /// <summary>
        /// Reads the user's signed security block, retrieves the valnovan device ID and returns the decrypted value.
        /// </summary>
        /// <param name="ztnaId">Zero Trust Network Access user identifier</param>
        /// <param name="orgId">Zero Trust Network Access organization identifier</param>
        /// <returns>Decrypted Valnovan device ID</returns>
        string RetrieveAndDecryptValnovanDeviceId(string ztnaId, int orgId);

        /// <summary>
        /// Remove user keys
        /// </summary>
        /// <param name="akey">Valnovan client's account identifier for our application</param>
        /// <param name="ukey">Valnovan Client's user identifier</param>
        public void RemoveKeys(string akey, string ukey);
    }
}
