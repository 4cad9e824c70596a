/*
 * Signs and verifies with a named, persisted ECDSA key from the software key storage provider,
 * through ECDsaCng.
 */
namespace ObmeLia.Extensions;

using System.Security.Cryptography;
using ObmeLia.Utilities;
using Tpm2Lib;

public class ECDsaAdapter: IECDsa
{
    private ECDsaCng eCDsaCng;
    private CngKey cngKey;
    
    internal ECDsaAdapter(string keypairName, CngAlgorithm hashAlgorithm)
    {
        // Tries a silent open of a user key first. On CryptographicException it opens the same
        // name as a machine key, and a failure there propagates.
        try
        {
            cngKey = CngKey.Open(
                keypairName,
                CngProvider.MicrosoftSoftwareKeyStorageProvider,
                CngKeyOpenOptions.Silent);
        }
        catch (CryptographicException)
        {
            cngKey = CngKey.Open(
                keypairName,
                CngProvider.MicrosoftSoftwareKeyStorageProvider,
                CngKeyOpenOptions.MachineKey);
        }
        eCDsaCng = new ECDsaCng(cngKey)
        {
            HashAlgorithm = hashAlgorithm
        };
    }
    public void Dispose()
    {
        eCDsaCng?.Dispose();
        eCDsaCng = null;
        cngKey?.Dispose();
        cngKey = null;
    }
    
    /// <summary>
    /// SignData hashes the input with HashAlgorithm and returns r followed by s, each half the
    /// length. For a P-256 key, the 64 bytes split into two 32-byte values before DER encoding.
    /// </summary>
    public byte[] SignDataAsAsn1Der(byte[] dataHash)
    {
        var signature = eCDsaCng.SignData(dataHash);

        var length = signature.Length / 2;

        var signatureR = Globs.CopyData(signature, 0, length);
        var signatureS = Globs.CopyData(signature, length, length);

        return TpmUtilities.ExportByteArraySignatureAsAsn1Der(signatureR, signatureS);
    }

    public bool VerifyData(byte[] data, byte[] signature)
    {
        return eCDsaCng.VerifyData(data, signature);
    }
}
