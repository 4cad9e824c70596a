/*
 * Forwards TPM 2.0 commands from ITpm to a connected Tpm2Lib Tpm2 object, and owns both it and its
 * device. Each method passes its arguments and out parameters through unchanged. Under the TPM 2.0
 * model a usual flow is: CreatePrimary for a parent, Create for a child key, then Load of the
 * returned private and public parts under that parent. Sign or the RSA calls then use the loaded
 * handle, and SafeFlushContext releases it.
 */
namespace ObmeLia.Extensions;

using System;
using Tpm2Lib;

public class TpmAdapter: ITpm
{
    private Tpm2Device Device;
    private Tpm2 Tpm;
    /// <summary>
    /// Internal, so only this assembly can construct it. Both arguments are required, because every
    /// forwarding call uses the Tpm and Dispose releases both.
    /// </summary>
    internal TpmAdapter(Tpm2Device device, Tpm2 tpm)
    {
        if (device == null || tpm == null)
        {
            throw new InvalidOperationException("TpmAdapter() was called without a connected Tpm");
        }
        this.Device = device;
        this.Tpm = tpm;
    }
    
    /// <summary>
    /// Disposes the Tpm before the device and clears each field, so a second call does nothing; any
    /// later forwarding call fails with NullReferenceException.
    /// </summary>
    public void Dispose()
    {
        if (this.Tpm != null)
        {
            this.Tpm.Dispose();
            this.Tpm = null;
        }
        if (this.Device != null)
        {
            this.Device.Dispose();
            this.Device = null;
        }
    }
    public AuthValue OwnerAuth => Tpm.OwnerAuth;

    public TpmPrivate Create(
        TpmHandle parentHandle,
        SensitiveCreate inSensitive,
        TpmPublic inPublic,
        byte[] outsideInfo,
        PcrSelection[] creationPCR,
        out TpmPublic outPublic,
        out CreationData creationData,
        out byte[] creationHash,
        out TkCreation creationTicket
    )
    {
        return this.Tpm.Create(parentHandle, inSensitive, inPublic, outsideInfo, creationPCR, out outPublic, out creationData, out creationHash, out creationTicket);
    }

    public TpmHandle CreatePrimary(
        TpmHandle primaryHandle,
        SensitiveCreate inSensitive,
        TpmPublic inPublic,
        byte[] outsideInfo,
        PcrSelection[] creationPCR,
        out TpmPublic outPublic,
        out CreationData creationData,
        out byte[] creationHash,
        out TkCreation creationTicket
    )
    {
        return this.Tpm.CreatePrimary(primaryHandle, inSensitive, inPublic, outsideInfo, creationPCR, out outPublic, out creationData, out creationHash, out creationTicket);
    }

    /// <summary>
    /// The TkHashcheck returned here is the ticket that Sign accepts as its validation argument.
    /// </summary>
    public byte[] Hash(byte[] data, TpmAlgId hashAlg, TpmHandle hierarchy, out TkHashcheck validation)
    {
        return this.Tpm.Hash(data, hashAlg, hierarchy, out validation);
    }

    public TpmHandle Load(TpmHandle parentHandle, TpmPrivate inPrivate, TpmPublic inPublic)
    {
        return this.Tpm.Load(parentHandle, inPrivate, inPublic);
    }

    public bool SafeFlushContext(TpmHandle ctxt)
    {
        return this.Tpm.SafeFlushContext(ctxt);
    }

    public ISignatureUnion Sign(TpmHandle keyHandle, byte[] digest, ISigSchemeUnion inScheme, TkHashcheck validation)
    {
        return this.Tpm.Sign(keyHandle, digest, inScheme, validation);
    }

    public byte[] RsaEncrypt(TpmHandle keyHandle, byte[] message, IAsymSchemeUnion inScheme, byte[] label)
    {
        return this.Tpm.RsaEncrypt(keyHandle, message, inScheme, label);
    }

    public byte[] RsaDecrypt(TpmHandle keyHandle, byte[] cipherText, IAsymSchemeUnion inScheme, byte[] label)
    {
        return this.Tpm.RsaDecrypt(keyHandle, cipherText, inScheme, label);
    }
}
