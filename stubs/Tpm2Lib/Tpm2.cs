// Stand-in for Microsoft's TSS.MSR Tpm2Lib library and the TPM device behind it, written for this
// project from its callers (ObmeLia's TpmConnector, TpmAdapter, TpmService).
// This file: the TPM command interface. The cryptography is real and done in software
// (System.Security.Cryptography): P-256 ECDSA over the digest given, RSA OAEP, SHA-256.

using System.Security.Cryptography;

namespace Tpm2Lib;

/// <summary>How the Tpm2 object behaves; the stand-in knows only the default.</summary>
public enum Behavior
{
    Default,
}

/// <summary>Sends TPM commands to a connected device.</summary>
public class Tpm2 : IDisposable
{
    private Tpm2Device device;

    public Tpm2(Tpm2Device device, Behavior behavior = Behavior.Default)
    {
        this.device = device;
    }

    /// <summary>The owner hierarchy's authorization value: empty, as on a TPM nobody took ownership of.</summary>
    public AuthValue OwnerAuth { get; } = new AuthValue();

    public TpmHandle CreatePrimary(
        TpmHandle primaryHandle,
        SensitiveCreate inSensitive,
        TpmPublic inPublic,
        byte[] outsideInfo,
        PcrSelection[] creationPCR,
        out TpmPublic outPublic,
        out CreationData creationData,
        out byte[] creationHash,
        out TkCreation creationTicket)
    {
        var handle = Device.CreatePrimary(primaryHandle, inSensitive, inPublic, out outPublic);
        creationData = new CreationData();
        creationHash = Array.Empty<byte>();
        creationTicket = new TkCreation();
        return handle;
    }

    public TpmPrivate Create(
        TpmHandle parentHandle,
        SensitiveCreate inSensitive,
        TpmPublic inPublic,
        byte[] outsideInfo,
        PcrSelection[] creationPCR,
        out TpmPublic outPublic,
        out CreationData creationData,
        out byte[] creationHash,
        out TkCreation creationTicket)
    {
        var inPrivate = Device.Create(parentHandle, inPublic, out outPublic);
        creationData = new CreationData();
        creationHash = Array.Empty<byte>();
        creationTicket = new TkCreation();
        return inPrivate;
    }

    public TpmHandle Load(TpmHandle parentHandle, TpmPrivate inPrivate, TpmPublic inPublic)
    {
        return Device.Load(parentHandle, inPrivate, inPublic);
    }

    /// <summary>Flushes a transient object; false when the handle is not loaded.</summary>
    public bool SafeFlushContext(TpmHandle ctxt)
    {
        return Device.Flush(ctxt);
    }

    public byte[] Hash(byte[] data, TpmAlgId hashAlg, TpmHandle hierarchy, out TkHashcheck validation)
    {
        validation = new TkHashcheck();
        return TpmHash.Digest(hashAlg, data);
    }

    /// <summary>
    /// Signs the digest as given (no further hashing) with a loaded ECDSA key; inScheme null uses
    /// the key's own scheme.
    /// </summary>
    public ISignatureUnion Sign(TpmHandle keyHandle, byte[] digest, ISigSchemeUnion inScheme, TkHashcheck validation)
    {
        var key = Device.GetKey<ECDsa>(keyHandle);
        var scheme = inScheme as SchemeEcdsa
            ?? (Device.GetPublic(keyHandle).parameters as EccParms)?.scheme as SchemeEcdsa
            ?? throw new NotSupportedException("Only the ECDSA signing scheme is supported");

        var signature = key.SignHash(digest); // r || s, each the size of the curve
        var half = signature.Length / 2;
        return new SignatureEcdsa(scheme.hashAlg, Globs.CopyData(signature, 0, half), Globs.CopyData(signature, half, half));
    }

    public byte[] RsaEncrypt(TpmHandle keyHandle, byte[] message, IAsymSchemeUnion inScheme, byte[] label = null)
    {
        return Device.GetKey<RSA>(keyHandle).Encrypt(message, Padding(keyHandle, inScheme, label));
    }

    public byte[] RsaDecrypt(TpmHandle keyHandle, byte[] cipherText, IAsymSchemeUnion inScheme, byte[] label = null)
    {
        return Device.GetKey<RSA>(keyHandle).Decrypt(cipherText, Padding(keyHandle, inScheme, label));
    }

    /// <summary>Disposes the device too, as TSS does; the device may be disposed again.</summary>
    public void Dispose()
    {
        device?.Dispose();
        device = null;
    }

    private Tpm2Device Device => device ?? throw new ObjectDisposedException(nameof(Tpm2));

    /// <summary>OAEP with the scheme's hash; inScheme null or NullAsymScheme uses the key's own scheme.</summary>
    private RSAEncryptionPadding Padding(TpmHandle keyHandle, IAsymSchemeUnion inScheme, byte[] label)
    {
        if (label != null && label.Length > 0)
        {
            throw new NotSupportedException("OAEP labels are not supported");
        }
        var oaep = inScheme as SchemeOaep
            ?? (Device.GetPublic(keyHandle).parameters as RsaParms)?.scheme as SchemeOaep
            ?? throw new NotSupportedException("Only the OAEP encryption scheme is supported");
        return RSAEncryptionPadding.CreateOaep(TpmHash.Name(oaep.hashAlg));
    }
}
