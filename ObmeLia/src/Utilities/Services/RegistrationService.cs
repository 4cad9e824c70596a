/*
 * Manages keys that are created in the TPM and kept as files through the key storage service: a
 * signing keypair per akey and ukey, a computer signing keypair per akey, and encryption keypairs
 * that protect a stored compkey or device id. Each operation opens a TPM connection only for its
 * own duration. It then creates a key, or loads one from its stored public and private TPM
 * representations, uses it, and flushes the loaded handle. The private name methods at the end
 * decide every file name, so storing, reading and deleting a given key must go through the same
 * name method. Public keys are handed back to callers as PEM text.
 */
using Common.Logging;
using ObmeLia.Extensions;
using ObmeLia.Logging;
using Tpm2Lib;

namespace ObmeLia.Utilities.Services
{
    /// <inheritdoc/>
    public class RegistrationService : IRegistrationService
    {
        private readonly ITpmConnector TpmConnector;
        private readonly ITpmService TpmService;
        private readonly IKeyStorageService KeyStorageService;
        private readonly IECDsaConnector ECDsaConnector;
        private readonly IHashingService HashingService;
        private static readonly ILog logger = LogManager.GetLogger<RegistrationService>();

        public RegistrationService(ITpmConnector tpmConnector,
                ITpmService tpmService,
                IKeyStorageService keyStorageService,
                IECDsaConnector ecdsaConnector,
                IHashingService hashingService)
        {
            this.TpmConnector = tpmConnector;
            this.TpmService = tpmService;
            this.KeyStorageService = keyStorageService;
            this.ECDsaConnector = ecdsaConnector;
            this.HashingService = hashingService;
        }

        /// <summary>
        /// Returns true only if both user key files can be read. Any exception from either read
        /// gives false, not just a missing file; a name rejected by the key store also gives false.
        /// </summary>
        public bool HasSigningKey(string akey, string ukey)
        {
            try
            {
                // check that the private and public keys exist in the keystore
                _ = this.KeyStorageService.RetrieveKey(GetUserSigningPrivateKeyFileName(akey, ukey));
                _ = this.KeyStorageService.RetrieveKey(GetUserSigningPublicKeyFileName(akey, ukey));
                return true;
            }
            catch (Exception)
            {
                // RetrieveKey above may throw various IOExceptions that indicate the key doesn't exist. if that's the case, return false
                // for all such cases, we can try to create a keypair to fix the issue
                return false;
            }
        }

        /// <exception cref="IOException"></exception>
        public string CreateUserSigningKey(string akey, string ukey)
        {
            using ITpm tpm = this.TpmConnector.Connect();

            // create an ECC key in the TPM and export the keypair
            var (exportedPublicKey, exportedPrivateKey) = this.TpmService.CreateSigningKey(tpm);

            // The stored bytes are the TPM wire representation, which Sign later passes back to
            // LoadKey. The PEM text returned below is never stored.
            this.KeyStorageService.StoreKey(GetUserSigningPrivateKeyFileName(akey, ukey), exportedPrivateKey.GetTpmRepresentation());
            this.KeyStorageService.StoreKey(GetUserSigningPublicKeyFileName(akey, ukey), exportedPublicKey.GetTpmRepresentation());

            return this.TpmService.ExportTpmEcdsaPublicKeyAsPem(exportedPublicKey);
        }

        /// <exception cref="IOException"></exception>
        public string GetOrCreateValnovanComputerSigningKey(string akey, bool isComputerPublicKeyMissing)
        {
            // Computer key names use only the akey. For example, akey "a1" gives "publickey-a1"
            // and "privatekey-a1", while the user pair for ukey "u1" is "publickey-a1-u1".
            return GetOrCreateComputerSigningKey(
                GetAKeyComputerSigningPublicKeyFileName(akey),
                GetAKeyComputerSigningPrivateKeyFileName(akey),
                akey,
                isComputerPublicKeyMissing
            );
        }

        public void RemoveValnovanComputerKeys(string akey)
        {
            // Select is lazy, so the two names are built from the akey only when DeleteKeys
            // enumerates them. In the shown key storage, invalid names and files that don't exist
            // are skipped, so removing keys that are already gone is not an error.
            var computerKeyFileNames = new List<Func<string, string>>(){
                GetAKeyComputerSigningPrivateKeyFileName,
                GetAKeyComputerSigningPublicKeyFileName
            }.Select(fileNameGetter => fileNameGetter(akey));

            this.KeyStorageService.DeleteKeys(computerKeyFileNames);
        }


        /// <exception cref="IOException"></exception>
        public byte[] Sign(string akey, string ukey, byte[] dataToSign)
        {
            // Both user key files are read before the TPM is opened. RetrieveKey throws if either
            // is missing, so no connection is made in that case.
            byte[] tpmPrivateKeyBytes = this.KeyStorageService.RetrieveKey(GetUserSigningPrivateKeyFileName(akey, ukey));
            byte[] tpmPublicKeyBytes = this.KeyStorageService.RetrieveKey(GetUserSigningPublicKeyFileName(akey, ukey));

            using ITpm tpm = this.TpmConnector.Connect();
            TpmHandle keyHandle = this.TpmService.LoadKey(tpm, tpmPublicKeyBytes, tpmPrivateKeyBytes);
            byte[] signature = this.TpmService.SignData(tpm, keyHandle, dataToSign);
            // The handle from LoadKey is flushed once the signature is made, so repeated Sign
            // calls don't leave loaded keys behind in the TPM.
            tpm.SafeFlushContext(keyHandle);

            return signature;
        }

        public byte[] Sign(string akey, string ukey, string stringToSign)
        {
            // The text is encoded as UTF-8 before signing, so "é" contributes two bytes to the
            // signed data.
            return Sign(akey, ukey, System.Text.Encoding.UTF8.GetBytes(stringToSign));
        }

        /// <summary>
        /// Works like Sign, but uses the akey computer keypair written by
        /// GetOrCreateValnovanComputerSigningKey instead of a user keypair.
        /// </summary>
        public byte[] SignAsComputer(string akey, byte[] dataToSign)
        {
            byte[] tpmPrivateKeyBytes = this.KeyStorageService.RetrieveKey(GetAKeyComputerSigningPrivateKeyFileName(akey));
            byte[] tpmPublicKeyBytes = this.KeyStorageService.RetrieveKey(GetAKeyComputerSigningPublicKeyFileName(akey));

            using ITpm tpm = this.TpmConnector.Connect();
            TpmHandle keyHandle = this.TpmService.LoadKey(tpm, tpmPublicKeyBytes, tpmPrivateKeyBytes);
            byte[] signature = this.TpmService.SignData(tpm, keyHandle, dataToSign);
            tpm.SafeFlushContext(keyHandle);
            return signature;
        }

        /// <exception cref="IOException"></exception>
        public void EncryptAndStoreCompkey(string akey, string compkey)
        {
            // With akey "a1", this writes "encryptionpublickey-a1", "encryptionprivatekey-a1" and
            // the ciphertext file "compkey-a1".
            EncryptAndStoreTpmKey(
                GetAkeyEncryptionPublicKeyFileName(akey),
                GetAkeyEncryptionPrivateKeyFileName(akey),
                GetCompkeyFileName(akey),
                compkey);
        }

        /// <exception cref="IOException"></exception>
        public string RetrieveAndDecryptCompkey(string akey)
        {
            // Needs all three files written by EncryptAndStoreCompkey for the same akey. A missing
            // one throws from RetrieveKey.
            return RetrieveAndDecryptTpmKey(
                GetAkeyEncryptionPublicKeyFileName(akey),
                GetAkeyEncryptionPrivateKeyFileName(akey),
                GetCompkeyFileName(akey)
            );
        }

        public void EncryptAndStoreValnovanDeviceId(string ztnaId, int orgId, string valnovanDeviceId)
        {
            // The int orgId is formatted into each name. For example, ztnaId "z" with orgId 7
            // gives "encryptionpublickey-zo-z-7" and the ciphertext file "duodeviceid-zo-z-7".
            EncryptAndStoreTpmKey(
                GetZtnaIdEncryptionPublicKeyFileName(ztnaId, orgId),
                GetZtnaIdEncryptionPrivateKeyFileName(ztnaId, orgId),
                GetValnovanDeviceIdFileName(ztnaId, orgId),
                valnovanDeviceId);
        }

        public string RetrieveAndDecryptValnovanDeviceId(string ztnaId, int orgId)
        {
            return RetrieveAndDecryptTpmKey(
                GetZtnaIdEncryptionPublicKeyFileName(ztnaId, orgId),
                GetZtnaIdEncryptionPrivateKeyFileName(ztnaId, orgId),
                GetValnovanDeviceIdFileName(ztnaId, orgId)
            );
        }

        /// <summary>
        /// Deletes only the user signing pair for this akey and ukey. Computer signing keys and the
        /// encryption keys and ciphertexts are left in place.
        /// </summary>
        public void RemoveKeys(string akey, string ukey)
        {
            var keysToDelete = new List<Func<string, string, string>>(){
                GetUserSigningPrivateKeyFileName,
                GetUserSigningPublicKeyFileName
            };
            var fileNames = keysToDelete.Select(fileNameGetter => fileNameGetter(akey, ukey));
            this.KeyStorageService.DeleteKeys(fileNames);
        }

        #region Encryption-related methods

        /// <exception cref="IOException"></exception>
        private string RetrieveAndDecryptTpmKey(string publicKeyFileName, string privateKeyFileName, string storedKeyFileName)
        {
            // All three files are read before the TPM is opened. The order matters only in that
            // any missing file throws before a connection exists.
            byte[] tpmPublicKeyBytes = this.KeyStorageService.RetrieveKey(publicKeyFileName);
            byte[] tpmPrivateKeyBytes = this.KeyStorageService.RetrieveKey(privateKeyFileName);
            byte[] encryptedStoredKeyBytes = this.KeyStorageService.RetrieveKey(storedKeyFileName);

            using ITpm tpm = this.TpmConnector.Connect();
            var decryptKeyHandle = this.TpmService.LoadKey(tpm, tpmPublicKeyBytes, tpmPrivateKeyBytes);
            byte[] decryptedData = this.TpmService.DecryptData(tpm, decryptKeyHandle, encryptedStoredKeyBytes);
            tpm.SafeFlushContext(decryptKeyHandle);

            // The decrypted bytes are decoded as UTF-8, matching the encoding used in
            // EncryptAndStoreTpmKey.
            return System.Text.Encoding.UTF8.GetString(decryptedData);
        }

        /// <summary>
        /// Every call creates a new encryption keypair and writes it under the given names. A value
        /// stored earlier under the same names is replaced along with its keypair, and both must
        /// stay paired for RetrieveAndDecryptTpmKey to work.
        /// </summary>
        private void EncryptAndStoreTpmKey(string publicKeyFileName, string privateKeyFileName, string storedKeyFileName, string storedKey)
        {
            using ITpm tpm = this.TpmConnector.Connect();
            // Create a new encryption key and export the encryption keypair
            (TpmPublic exportedEncryptionPublicKey, TpmPrivate exportedEncryptionPrivateKey) = this.TpmService.CreateEncryptionKey(tpm);
            byte[] tpmPrivateKeyBytes = exportedEncryptionPrivateKey.GetTpmRepresentation();
            byte[] tpmPublicKeyBytes = exportedEncryptionPublicKey.GetTpmRepresentation();

            // The keypair is written before encrypting, and the same bytes are then loaded into
            // the TPM, so the stored pair is exactly the one the ciphertext was made with.
            this.KeyStorageService.StoreKey(privateKeyFileName, tpmPrivateKeyBytes);
            this.KeyStorageService.StoreKey(publicKeyFileName, tpmPublicKeyBytes);

            // encrypt the stored key with the new encryption public key (the private key should not be needed)
            TpmHandle importedKeyHandle = this.TpmService.LoadKey(tpm, tpmPublicKeyBytes, tpmPrivateKeyBytes);
            // The plaintext is the UTF-8 encoding of the string, which RetrieveAndDecryptTpmKey
            // reverses after decryption.
            byte[] encryptedData = this.TpmService.EncryptData(tpm, importedKeyHandle, System.Text.Encoding.UTF8.GetBytes(storedKey));
            this.KeyStorageService.StoreKey(storedKeyFileName, encryptedData);
            tpm.SafeFlushContext(importedKeyHandle);
        }

        #endregion Encryption-related methods

        #region Computer key methods

        /// <exception cref="IOException"></exception>
        private string GetOrCreateComputerSigningKey(string publicKeyFileName, string privateKeyFileName, string identifierForLogging, bool isComputerPublicKeyMissing)
        {
            // TryRetrieveKey returns null instead of throwing when the file can't be read. Only
            // the public file is checked here; the private file is never read on this path.
            byte[]? tpmPublicKeyBytes = this.KeyStorageService.TryRetrieveKey(publicKeyFileName);
            // If the TPM signing key for this organization does not exist, create it.
            if (tpmPublicKeyBytes == null || isComputerPublicKeyMissing)
            {
                // create new keypair for comp
                logger.Info($"Creating new computer keypair for {LoggingUtilities.Redact(identifierForLogging)}");
                using ITpm tpm = this.TpmConnector.Connect();
                // A new keypair is made when no public key was found, or when the caller sets
                // isComputerPublicKeyMissing. The flag forces both files to be overwritten even if
                // they exist.
                var (pubkey, privateKey) = this.TpmService.CreateSigningKey(tpm);
                this.KeyStorageService.StoreKey(privateKeyFileName, privateKey.GetTpmRepresentation());
                this.KeyStorageService.StoreKey(publicKeyFileName, pubkey.GetTpmRepresentation());
                return this.TpmService.ExportTpmEcdsaPublicKeyAsPem(pubkey);
            }
            else
            {
                // The existing-key path never connects to the TPM. It rebuilds the public key from
                // the stored bytes and returns it as PEM.
                logger.Info($"Found existing computer keypair for {LoggingUtilities.Redact(identifierForLogging)}");

                // the TpmPublic object needs to be loaded from its TPM representation
                TpmPublic tpmPublicKey = Marshaller.FromTpmRepresentation<TpmPublic>(tpmPublicKeyBytes);
                return this.TpmService.ExportTpmEcdsaPublicKeyAsPem(tpmPublicKey);
            }
        }

        #endregion Computer key methods

        #region Key Name methods

        // Naming conventions for keyfiles.

        private string GetUserSigningPrivateKeyFileName(string akey, string ukey) =>
            $"privatekey-{akey}-{ukey}";

        /// <summary>
        /// User names append both the akey and the ukey after the prefix; the computer names below
        /// use the same prefixes with the akey alone.
        /// </summary>
        private string GetUserSigningPublicKeyFileName(string akey, string ukey) =>
            $"publickey-{akey}-{ukey}";

        private string GetAKeyComputerSigningPrivateKeyFileName(string akey) =>
            $"privatekey-{akey}";

        private string GetAKeyComputerSigningPublicKeyFileName(string akey) =>
            $"publickey-{akey}";

        /// <summary>
        /// The zo variants put "zo", the ztnaId and the orgId after the prefix. For example, ztnaId
        /// "z" and orgId 7 give "privatekey-zo-z-7".
        /// </summary>
        private string GetZtnaIdComputerSigningPrivateKeyFileName(string ztnaId, int orgId) =>
            $"privatekey-zo-{ztnaId}-{orgId}";

        private string GetZtnaIdComputerSigningPublicKeyFileName(string ztnaId, int orgId) =>
            $"publickey-zo-{ztnaId}-{orgId}";

        /// <summary>
        /// Encryption keypairs get an "encryption" prefix, so for a given akey their names never
        /// match the signing key file names.
        /// </summary>
        private string GetAkeyEncryptionPrivateKeyFileName(string akey) =>
            $"encryptionprivatekey-{akey}";

        private string GetAkeyEncryptionPublicKeyFileName(string akey) =>
            $"encryptionpublickey-{akey}";

        private string GetZtnaIdEncryptionPrivateKeyFileName(string ztnaId, int orgId) =>
            $"encryptionprivatekey-zo-{ztnaId}-{orgId}";

        private string GetZtnaIdEncryptionPublicKeyFileName(string ztnaId, int orgId) =>
            $"encryptionpublickey-zo-{ztnaId}-{orgId}";

        private string GetCompkeyFileName(string akey) =>
            $"compkey-{akey}";

        private string GetValnovanDeviceIdFileName(string ztnaId, int orgId) =>
            $"duodeviceid-zo-{ztnaId}-{orgId}";

        #endregion
    }
}
