/*
 * Every method takes and returns Tpm2Lib types directly, so callers build the TPM structures
 * themselves. An implementation is disposable, so its owner must dispose it when done.
 */
namespace ObmeLia.Extensions;

using System;
using Tpm2Lib;

/// <summary>
/// The TPM commands TpmAdapter forwards to one connected Tpm2, so TPM use can be replaced in tests.
/// </summary>
public interface ITpm : IDisposable
{
    AuthValue OwnerAuth { get; }

    /// <summary>
    /// Create returns the new key's private part and gives its public area through outPublic; Load
    /// takes both, with a parent handle, to make the key usable, as the TPM 2.0 Create and Load
    /// commands do.
    /// </summary>
    TpmPrivate Create(
        TpmHandle parentHandle,
        SensitiveCreate inSensitive,
        TpmPublic inPublic,
        byte[] outsideInfo,
        PcrSelection[] creationPCR,
        out TpmPublic outPublic,
        out CreationData creationData,
        out byte[] creationHash,
        out TkCreation creationTicket
    );

    TpmHandle CreatePrimary(
        TpmHandle primaryHandle,
        SensitiveCreate inSensitive,
        TpmPublic inPublic,
        byte[] outsideInfo,
        PcrSelection[] creationPCR,
        out TpmPublic outPublic,
        out CreationData creationData,
        out byte[] creationHash,
        out TkCreation creationTicket
    );

    /// <summary>
    /// The validation ticket Hash gives out is what Sign takes as its last argument.
    /// </summary>
    byte[] Hash(byte[] data, TpmAlgId hashAlg, TpmHandle hierarchy, out TkHashcheck validation);

    TpmHandle Load(TpmHandle parentHandle, TpmPrivate inPrivate, TpmPublic inPublic);

    bool SafeFlushContext(TpmHandle ctxt);

    ISignatureUnion Sign(TpmHandle keyHandle, byte[] digest, ISigSchemeUnion inScheme, TkHashcheck validation);

    byte[] RsaEncrypt(TpmHandle keyHandle, byte[] message, IAsymSchemeUnion inScheme, byte[] label = null);

    byte[] RsaDecrypt(TpmHandle keyHandle, byte[] cipherText, IAsymSchemeUnion inScheme, byte[] label = null);
}
