using System;
using System.Security.Cryptography;
using static Tpm2Lib.TpmHandle;
using Tpm2Lib;
using ObmeLia.Extensions;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Provides key management operations through a TPM
    /// </summary>
    public class TpmService : ITpmService
    {
        /// <summary>
        /// Every template and the digest for signing use this algorithm, so changing it changes
        /// every key created from here on.
        /// </summary>
        private const TpmAlgId HashingAlgorithm = TpmAlgId.Sha256;
        private const EccCurve Curve = EccCurve.NistP256;

        /// <summary>
        /// Load the well known Storage Root Key into the TPM.
        /// Reference TCG TPM Specification Version 2.0 Family 2.0 ch. 7.5.1 for more details.
        /// </summary>
        /// <returns>A handle to the Storage Root Key</returns>
        private TpmHandle GetPrimaryStorageKey(ITpm tpm)
        {
            // The owner authorization value is also used as the auth value of every key created
            // under this primary.
            var ownerAuth = tpm.OwnerAuth;
            // A primary storage key has to be restricted with a symmetric definition; AES-128 in
            // CFB mode is the usual parent setting.
            var persistentStorageTemplate = new EccParms(new SymDefObject(TpmAlgId.Aes, 128, TpmAlgId.Cfb),
                                                         new NullAsymScheme(),
                                                         Curve,
                                                         new NullKdfScheme());
            var eccPoint = new EccPoint();
            // Creating a primary from the same hierarchy, template and sensitive data always
            // derives the same key, so child keys made earlier can still be loaded under it.
            var publicStorageTemplate = new TpmPublic(HashingAlgorithm,
                                                      ObjectAttr.Restricted |
                                                      ObjectAttr.Decrypt |
                                                      ObjectAttr.UserWithAuth |
                                                      ObjectAttr.SensitiveDataOrigin |
                                                      ObjectAttr.FixedParent |
                                                      ObjectAttr.FixedTPM,
                                                      null,
                                                      persistentStorageTemplate,
                                                      eccPoint);

            // The primary handle is transient, and the caller has to flush it after use or TPM
            // object slots run out.
            return tpm.CreatePrimary(RhOwner,
                                     new SensitiveCreate((byte[])ownerAuth, null),
                                     publicStorageTemplate,
                                     null,
                                     new PcrSelection[0],
                                     out var _,
                                     out var _,
                                     out var _,
                                     out var _);
        }

        /// <summary>
        /// Create a key in the TPM to be used for signing and return the public and private key.
        /// Reference TCG TPM Specification Version 2.0 Family 2.0 ch. 18.2 for more details.
        /// </summary>
        /// <param name="tpm"></param>
        /// <returns>A tuple of public and private byte[] representing relevant fields of the TpmPublic and TpmPrivate 
        /// structures of Tpm2Lib reference library</returns>
        public (TpmPublic publicKey, TpmPrivate privateData) CreateSigningKey(ITpm tpm)
        {
            // Load HWSRK - Hardware Storage Root Key
            var ownerAuth = tpm.OwnerAuth;
            // The child key is wrapped by this parent, so LoadKey has to rebuild the same primary
            // to load it.
            var primaryStorageHandle = GetPrimaryStorageKey(tpm);

            var eccParams = new EccParms(new SymDefObject(),
                                         new SchemeEcdsa(HashingAlgorithm),
                                         Curve,
                                         new NullKdfScheme());
            var eccPoint = new EccPoint();
            var signingTemplate = new TpmPublic(HashingAlgorithm,
                                                ObjectAttr.UserWithAuth |
                                                ObjectAttr.SensitiveDataOrigin |
                                                ObjectAttr.Sign |
                                                ObjectAttr.FixedParent |
                                                ObjectAttr.FixedTPM,
                                                null,
                                                eccParams,
                                                eccPoint);

            // Create returns the private part only in wrapped form, and the key is not loaded
            // here; LoadKey has to be called before it can be used.
            try
            {
                var privateBlob = tpm.Create(primaryStorageHandle,
                                         new SensitiveCreate((byte[])ownerAuth, null),
                                         signingTemplate,
                                         null,
                                         new PcrSelection[0],
                                         out var publicBlob,
                                         out _,
                                         out _,
                                         out _);

                return (publicBlob, privateBlob);
            }
            finally
            {
                // The primary is flushed here, also when Create throws, because only the returned
                // blobs are needed after this point.
                tpm.SafeFlushContext(primaryStorageHandle); // Flush SRK just like in TSS.MSR samples
            }
        }

        /// <summary>
        /// Create a key in the TPM to be used for encryption and return the public and private key.
        /// Reference TCG TPM Specification Version 2.0 Family 2.0 ch. 18.2 for more details.
        /// </summary>
        /// <param name="tpm"></param>
        /// <returns>A tuple of public and private byte[] representing relevant fields of the TpmPublic and TpmPrivate 
        /// structures of Tpm2Lib reference library</returns>
        public (TpmPublic publicKey, TpmPrivate privateData) CreateEncryptionKey(ITpm tpm)
        {
            // Load HWSRK - Hardware Storage Root Key
            var ownerAuth = tpm.OwnerAuth;
            var primaryStorageHandle = GetPrimaryStorageKey(tpm);

            // A 2048-bit modulus with no fixed scheme, so the padding scheme is chosen on each
            // call (OAEP in EncryptData and DecryptData).
            var rsaParams = new RsaParms(new SymDefObject(),
                                         new NullAsymScheme(),
                                         2048,
                                         0); // 0 = default e exponent (2^16 + 1)
            var rsaPublicId = new Tpm2bPublicKeyRsa();
            var encryptionTemplate = new TpmPublic(HashingAlgorithm,
                                                ObjectAttr.UserWithAuth |
                                                ObjectAttr.SensitiveDataOrigin |
                                                ObjectAttr.Decrypt |
                                                ObjectAttr.Sign |
                                                ObjectAttr.FixedParent |
                                                ObjectAttr.FixedTPM,
                                                null,
                                                rsaParams,
                                                rsaPublicId);

            try
            {
                var privateBlob = tpm.Create(primaryStorageHandle,
                                         new SensitiveCreate((byte[])ownerAuth, null),
                                         encryptionTemplate,
                                         null,
                                         new PcrSelection[0],
                                         out var publicBlob,
                                         out _,
                                         out _,
                                         out _);

                return (publicBlob, privateBlob);
            }
            finally
            {
                tpm.SafeFlushContext(primaryStorageHandle); // Flush SRK just like in TSS.MSR samples
            }
        }

        /// <summary>
        /// Load in the key to the TPM given the public and private fields retrieved from
        /// a stored file or some other persistent means.
        /// </summary>
        /// <param name="tpm"></param>
        /// <param name="publicKeyBytes"></param>
        /// <param name="privateKeyBytes"></param>
        /// <returns>A TpmHandle representing the loaded key</returns>
        public TpmHandle LoadKey(ITpm tpm, byte[] publicKeyBytes, byte[] privateKeyBytes)
        {
            // The byte arrays must be the TPM-marshalled forms of the TpmPrivate and TpmPublic
            // that were created under this primary.
            var privateData = Marshaller.FromTpmRepresentation<TpmPrivate>(privateKeyBytes);
            var publicBlob = Marshaller.FromTpmRepresentation<TpmPublic>(publicKeyBytes);

            var primaryStorageHandle = GetPrimaryStorageKey(tpm);
            try
            {
                // The returned handle is transient and stays loaded until the caller flushes it.
                return tpm.Load(primaryStorageHandle, privateData, publicBlob);
            }
            finally
            {
                tpm.SafeFlushContext(primaryStorageHandle); // Flush SRK just like in TSS.MSR samples
            }
        }

        /// <summary>
        /// Helper function to convert a TpmPublic object of Tpm2Lib (the format that CreateSigningKey returns)
        /// into a PEM format string.
        /// </summary>
        /// <param name="publicKey"></param>
        /// <returns>A PEM format string containing the public key.</returns>
        public string ExportTpmEcdsaPublicKeyAsPem(TpmPublic publicKey) =>
                TpmUtilities.ExportDerKeyAsPem(
                        TpmUtilities.ExportCngPublicKeyAsAsn1Der(
                            TpmUtilities.ExportTpmEcdsaPublicKeyAsCng(publicKey)),
                        "PUBLIC KEY");

        /// <summary>
        /// Takes arbitrary length data, returns corresponding ECDSA signature data in ASN.1
        /// format which can be validated by a library with ECC validation support.
        /// </summary>
        /// <param name="tpm"></param>
        /// <param name="signingKeyHandle"></param>
        /// <param name="dataToSign"></param>
        /// <returns></returns>
        public byte[] SignData(ITpm tpm, TpmHandle signingKeyHandle, byte[] dataToSign)
        {
            // Hash and then sign
            var hashToBeSigned = TpmHash.FromData(HashingAlgorithm, dataToSign);

            // The key template is unrestricted, so a null hash check ticket is accepted.
            var signature = tpm.Sign(signingKeyHandle,
                                     hashToBeSigned,
                                     null,
                                     TpmHashCheck.Null());

            // Export value to .NET SignatureECDsa
            return TpmUtilities.ExportSignatureAsAsn1Der(signature as SignatureEcdsa);
        }

        /// <summary>
        /// Takes arbitrary length data, encrypts it using the specified asymmetric key.
        /// </summary>
        /// <param name="tpm"></param>
        /// <param name="encryptionKeyHandle"></param>
        /// <param name="dataToEncrypt"></param>
        /// <returns></returns>
        public byte[] EncryptData(ITpm tpm, TpmHandle encryptionKeyHandle, byte[] dataToEncrypt)
        {
            // RSA-OAEP with SHA-256 on a 2048-bit key accepts at most 256 - 2*32 - 2 = 190 bytes
            // of plaintext.
            return tpm.RsaEncrypt(encryptionKeyHandle,
                                  dataToEncrypt,
                                  new SchemeOaep(HashingAlgorithm));
        }


        /// <summary>
        /// Takes arbitrary length ciphertext, decrypts it using the specified asymmetric key.
        /// </summary>
        /// <param name="tpm"></param>
        /// <param name="encryptionKeyHandle"></param>
        /// <param name="cipherToDecrypt"></param>
        /// <returns></returns>
        public byte[] DecryptData(ITpm tpm, TpmHandle encryptionKeyHandle, byte[] cipherToDecrypt)
        {
            // Decryption has to use the same OAEP scheme and hash as EncryptData or it fails.
            return tpm.RsaDecrypt(encryptionKeyHandle,
                                  cipherToDecrypt,
                                  new SchemeOaep(HashingAlgorithm));
        }
    }
}
