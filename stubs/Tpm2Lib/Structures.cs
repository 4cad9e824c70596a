// Stand-in for Microsoft's TSS.MSR Tpm2Lib library and the TPM device behind it, written for this
// project from its callers (ObmeLia's TpmService, TpmAdapter, TpmUtilities, RegistrationService).
// Only the members those callers use are here. This file: the TPM data structures and enums.

using System.Security.Cryptography;

namespace Tpm2Lib;

/// <summary>TPM algorithm identifiers (values as in the TPM 2.0 specification).</summary>
public enum TpmAlgId : ushort
{
    Rsa = 0x0001,
    Aes = 0x0006,
    Sha256 = 0x000B,
    Null = 0x0010,
    Oaep = 0x0017,
    Ecdsa = 0x0018,
    Ecc = 0x0023,
    Cfb = 0x0043,
}

/// <summary>TPM ECC curve identifiers.</summary>
public enum EccCurve : ushort
{
    NistP256 = 0x0003,
    NistP384 = 0x0004,
    NistP521 = 0x0005,
}

/// <summary>TPMA_OBJECT attribute bits.</summary>
[Flags]
public enum ObjectAttr : uint
{
    FixedTPM = 0x00000002,
    FixedParent = 0x00000010,
    SensitiveDataOrigin = 0x00000020,
    UserWithAuth = 0x00000040,
    Restricted = 0x00010000,
    Decrypt = 0x00020000,
    Sign = 0x00040000,
}

/// <summary>A TPM handle (object, session or permanent hierarchy handle).</summary>
public class TpmHandle
{
    public uint handle;

    public TpmHandle(uint handle)
    {
        this.handle = handle;
    }

    public static TpmHandle RhOwner => new TpmHandle(0x40000001);
}

/// <summary>An authorization value; converts to its bytes.</summary>
public class AuthValue
{
    private readonly byte[] authVal;

    public AuthValue(byte[] authVal = null)
    {
        this.authVal = authVal ?? Array.Empty<byte>();
    }

    public static implicit operator byte[](AuthValue authValue) => authValue?.authVal;
}

/// <summary>TPMS_SENSITIVE_CREATE: the auth value and data for a new object.</summary>
public class SensitiveCreate
{
    public byte[] userAuth;
    public byte[] data;

    public SensitiveCreate(byte[] userAuth, byte[] data)
    {
        this.userAuth = userAuth;
        this.data = data;
    }
}

public interface IPublicParmsUnion { }
public interface IPublicIdUnion { }
public interface IAsymSchemeUnion { }
public interface ISigSchemeUnion { }
public interface IKdfSchemeUnion { }
public interface ISignatureUnion { }

/// <summary>TPMT_SYM_DEF_OBJECT; the parameterless form is the null definition.</summary>
public class SymDefObject
{
    public TpmAlgId Algorithm = TpmAlgId.Null;
    public ushort KeyBits;
    public TpmAlgId Mode = TpmAlgId.Null;

    public SymDefObject() { }

    public SymDefObject(TpmAlgId algorithm, ushort keyBits, TpmAlgId mode)
    {
        this.Algorithm = algorithm;
        this.KeyBits = keyBits;
        this.Mode = mode;
    }
}

public class NullAsymScheme : IAsymSchemeUnion { }

public class NullKdfScheme : IKdfSchemeUnion { }

public class SchemeEcdsa : IAsymSchemeUnion, ISigSchemeUnion
{
    public TpmAlgId hashAlg;

    public SchemeEcdsa(TpmAlgId hashAlg)
    {
        this.hashAlg = hashAlg;
    }
}

public class SchemeOaep : IAsymSchemeUnion
{
    public TpmAlgId hashAlg;

    public SchemeOaep(TpmAlgId hashAlg)
    {
        this.hashAlg = hashAlg;
    }
}

/// <summary>TPMS_ECC_PARMS: the public parameters of an ECC key.</summary>
public class EccParms : IPublicParmsUnion
{
    public SymDefObject symmetric;
    public IAsymSchemeUnion scheme;
    public EccCurve curveID;
    public IKdfSchemeUnion kdf;

    public EccParms(SymDefObject symmetric, IAsymSchemeUnion scheme, EccCurve curveID, IKdfSchemeUnion kdf)
    {
        this.symmetric = symmetric;
        this.scheme = scheme;
        this.curveID = curveID;
        this.kdf = kdf;
    }
}

/// <summary>TPMS_RSA_PARMS: the public parameters of an RSA key; exponent 0 means 65537.</summary>
public class RsaParms : IPublicParmsUnion
{
    public SymDefObject symmetric;
    public IAsymSchemeUnion scheme;
    public ushort keyBits;
    public uint exponent;

    public RsaParms(SymDefObject symmetric, IAsymSchemeUnion scheme, ushort keyBits, uint exponent)
    {
        this.symmetric = symmetric;
        this.scheme = scheme;
        this.keyBits = keyBits;
        this.exponent = exponent;
    }
}

/// <summary>TPMS_ECC_POINT: the unique (public point) of an ECC key, big-endian coordinates.</summary>
public class EccPoint : IPublicIdUnion
{
    public byte[] x;
    public byte[] y;

    public EccPoint() { }

    public EccPoint(byte[] x, byte[] y)
    {
        this.x = x;
        this.y = y;
    }
}

/// <summary>TPM2B_PUBLIC_KEY_RSA: the unique (modulus) of an RSA key.</summary>
public class Tpm2bPublicKeyRsa : IPublicIdUnion
{
    public byte[] buffer;

    public Tpm2bPublicKeyRsa() { }

    public Tpm2bPublicKeyRsa(byte[] buffer)
    {
        this.buffer = buffer;
    }
}

/// <summary>TPMT_PUBLIC: the public area of a key, or the template a key is created from.</summary>
public class TpmPublic : TpmStructureBase
{
    public TpmAlgId nameAlg;
    public ObjectAttr objectAttributes;
    public byte[] authPolicy;
    public IPublicParmsUnion parameters;
    public IPublicIdUnion unique;

    public TpmPublic() { }

    public TpmPublic(TpmAlgId nameAlg, ObjectAttr objectAttributes, byte[] authPolicy,
                     IPublicParmsUnion parameters, IPublicIdUnion unique)
    {
        this.nameAlg = nameAlg;
        this.objectAttributes = objectAttributes;
        this.authPolicy = authPolicy;
        this.parameters = parameters;
        this.unique = unique;
    }

    internal override void ToTpm(BinaryWriter writer) => Marshaller.WritePublic(writer, this);

    internal override void FromTpm(BinaryReader reader) => Marshaller.ReadPublic(reader, this);
}

/// <summary>TPM2B_PRIVATE: a key's private part, wrapped by its parent.</summary>
public class TpmPrivate : TpmStructureBase
{
    public byte[] buffer;

    public TpmPrivate() { }

    public TpmPrivate(byte[] buffer)
    {
        this.buffer = buffer;
    }

    internal override void ToTpm(BinaryWriter writer) => Marshaller.WriteBytes(writer, buffer);

    internal override void FromTpm(BinaryReader reader) => buffer = Marshaller.ReadBytes(reader);
}

/// <summary>TPMS_SIGNATURE_ECDSA: r and s, big-endian, each the size of the curve.</summary>
public class SignatureEcdsa : ISignatureUnion
{
    public TpmAlgId hash;
    public byte[] signatureR;
    public byte[] signatureS;

    public SignatureEcdsa(TpmAlgId hash, byte[] signatureR, byte[] signatureS)
    {
        this.hash = hash;
        this.signatureR = signatureR;
        this.signatureS = signatureS;
    }
}

public class PcrSelection { }

public class CreationData { }

public class TkCreation { }

public class TkHashcheck { }

public static class TpmHashCheck
{
    /// <summary>The null hash check ticket, accepted when signing with an unrestricted key.</summary>
    public static TkHashcheck Null() => new TkHashcheck();
}

/// <summary>A digest and its algorithm; converts to the digest bytes.</summary>
public class TpmHash
{
    public TpmAlgId HashAlg;
    public byte[] HashData;

    public TpmHash(TpmAlgId hashAlg, byte[] hashData)
    {
        this.HashAlg = hashAlg;
        this.HashData = hashData;
    }

    public static TpmHash FromData(TpmAlgId hashAlg, byte[] data) => new TpmHash(hashAlg, Digest(hashAlg, data));

    public static implicit operator byte[](TpmHash hash) => hash?.HashData;

    internal static byte[] Digest(TpmAlgId hashAlg, byte[] data) => hashAlg switch
    {
        TpmAlgId.Sha256 => SHA256.HashData(data),
        _ => throw new NotSupportedException($"Hash algorithm {hashAlg} is not supported"),
    };

    internal static HashAlgorithmName Name(TpmAlgId hashAlg) => hashAlg switch
    {
        TpmAlgId.Sha256 => HashAlgorithmName.SHA256,
        _ => throw new NotSupportedException($"Hash algorithm {hashAlg} is not supported"),
    };
}
