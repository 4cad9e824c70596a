namespace ObmeLia.Extensions;

using System;

/// <summary>
/// Signing and verification with one named key pair, as ECDsaAdapter provides them.
/// </summary>
public interface IECDsa : IDisposable
{
    byte[] SignDataAsAsn1Der(byte[] dataHash);

    bool VerifyData(byte[] data, byte[] signature);
}
