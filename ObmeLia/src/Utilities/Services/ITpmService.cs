using ObmeLia.Enums;
using ObmeLia.Extensions;
using System;
using System.Linq;
using Tpm2Lib;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// TPM key operations. Every method takes the ITpm from TpmDevice.GetTpm, and handles only make
    /// sense on that same TPM.
    /// </summary>
    public interface ITpmService
    {
        /// <summary>
        /// Create a signing key in the TPM
        /// </summary>
        /// <param name="tpm">Object returned by TpmDevice.GetTpm</param>
        (TpmPublic publicKey, TpmPrivate privateData) CreateSigningKey(ITpm tpm);

        /// <summary>
        /// Create an encryption key in the TPM
        /// </summary>
        /// <param name="tpm">Object returned by TpmDevice.GetTpm</param>
        (TpmPublic publicKey, TpmPrivate privateData) CreateEncryptionKey(ITpm tpm);

        /// <summary>
        /// Load a key into the TPM, returns the TpmHandle
        /// </summary>
        /// <param name="tpm">Object returned by TpmDevice.GetTpm</param>
        TpmHandle LoadKey(ITpm tpm, byte[] publicKeyBytes, byte[] privateKeyBytes);

        /// <summary>
        /// Exports a public key to a PEM formatted string
        /// </summary>
        /// <returns>PEM formatted string</returns>
        string ExportTpmEcdsaPublicKeyAsPem(TpmPublic publicKey);

        /// <summary>
        /// Use TPM to sign arbitrary data
        /// </summary>
        /// <param name="tpm">Object returned by TpmDevice.GetTpm</param>
        /// <param name="signingKeyHandle">Returned from TPM.LoadKey</param>
        /// <returns>The signed raw data</returns>
        byte[] SignData(ITpm tpm, TpmHandle signingKeyHandle, byte[] dataToSign);

        /// <summary>
        /// Use TPM to asymmetrically encrypt arbitrary data
        /// </summary>
        /// <param name="tpm">Object returned by TpmDevice.GetTpm</param>
        /// <param name="encryptionKeyHandle">Returned from TPM.LoadKey</param>
        /// <returns>The encrypted raw data</returns>
        byte[] EncryptData(ITpm tpm, TpmHandle encryptionKeyHandle, byte[] dataToEncrypt);

        /// <summary>
        /// Use TPM to asymmetrically decrypt arbitrary data
        /// </summary>
        /// <param name="tpm">Object returned by TpmDevice.GetTpm</param>
        /// <param name="encryptionKeyHandle">Returned from TPM.LoadKey</param>
        /// <returns>The decrypted raw data</returns>
        byte[] DecryptData(ITpm tpm, TpmHandle encryptionKeyHandle, byte[] cipherToDecrypt);
    }
}
