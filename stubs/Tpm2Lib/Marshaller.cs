// Stand-in for Microsoft's TSS.MSR Tpm2Lib library and the TPM device behind it, written for this
// project from its callers (ObmeLia's TpmService, TpmAdapter, TpmUtilities, RegistrationService).
// This file: the "TPM representation" of TpmPublic and TpmPrivate and the byte helpers. The byte
// layout is this stand-in's own (BinaryWriter, length-prefixed arrays), not the TPM wire format.

namespace Tpm2Lib;

/// <summary>A structure that has a TPM representation (a byte form it can be read back from).</summary>
public abstract class TpmStructureBase
{
    public byte[] GetTpmRepresentation()
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            ToTpm(writer);
        }
        return stream.ToArray();
    }

    internal abstract void ToTpm(BinaryWriter writer);

    internal abstract void FromTpm(BinaryReader reader);
}

public static class Marshaller
{
    /// <summary>Reads a structure back from the bytes its GetTpmRepresentation returned.</summary>
    public static T FromTpmRepresentation<T>(byte[] bytes) where T : TpmStructureBase, new()
    {
        using var reader = new BinaryReader(new MemoryStream(bytes));
        var result = new T();
        result.FromTpm(reader);
        if (reader.BaseStream.Position != reader.BaseStream.Length)
        {
            throw new FormatException($"Trailing bytes after the {typeof(T).Name} representation");
        }
        return result;
    }

    internal static void WriteBytes(BinaryWriter writer, byte[] bytes)
    {
        bytes ??= Array.Empty<byte>();
        writer.Write(bytes.Length);
        writer.Write(bytes);
    }

    internal static byte[] ReadBytes(BinaryReader reader)
    {
        int length = reader.ReadInt32();
        byte[] bytes = reader.ReadBytes(length);
        if (bytes.Length != length)
        {
            throw new EndOfStreamException("Truncated TPM representation");
        }
        return bytes;
    }

    internal static void WritePublic(BinaryWriter writer, TpmPublic pub)
    {
        writer.Write((ushort)pub.nameAlg);
        writer.Write((uint)pub.objectAttributes);
        WriteBytes(writer, pub.authPolicy);
        // Only ECC and RSA public areas can be written or read in this stub, which throws for any
        // other type; the real Tpm2Lib also marshals keyed-hash and symmetric-cipher public areas.
        switch (pub.parameters)
        {
            case EccParms ecc:
                writer.Write((ushort)TpmAlgId.Ecc);
                WriteSymDef(writer, ecc.symmetric);
                WriteScheme(writer, ecc.scheme);
                writer.Write((ushort)ecc.curveID);
                // The KDF scheme is always dropped here and read back as NullKdfScheme, whereas
                // the real library keeps the kdf given in EccParms.
                writer.Write((ushort)TpmAlgId.Null); // kdf: only NullKdfScheme is used
                var point = pub.unique as EccPoint ?? new EccPoint();
                WriteBytes(writer, point.x);
                WriteBytes(writer, point.y);
                break;
            case RsaParms rsa:
                writer.Write((ushort)TpmAlgId.Rsa);
                WriteSymDef(writer, rsa.symmetric);
                WriteScheme(writer, rsa.scheme);
                writer.Write(rsa.keyBits);
                writer.Write(rsa.exponent);
                WriteBytes(writer, (pub.unique as Tpm2bPublicKeyRsa)?.buffer);
                break;
            default:
                throw new NotSupportedException("Only ECC and RSA public areas are supported");
        }
    }

    internal static void ReadPublic(BinaryReader reader, TpmPublic pub)
    {
        pub.nameAlg = (TpmAlgId)reader.ReadUInt16();
        pub.objectAttributes = (ObjectAttr)reader.ReadUInt32();
        pub.authPolicy = ReadBytes(reader);
        var type = (TpmAlgId)reader.ReadUInt16();
        switch (type)
        {
            case TpmAlgId.Ecc:
                var symmetric = ReadSymDef(reader);
                var scheme = ReadScheme(reader);
                var curve = (EccCurve)reader.ReadUInt16();
                reader.ReadUInt16(); // kdf
                pub.parameters = new EccParms(symmetric, scheme, curve, new NullKdfScheme());
                pub.unique = new EccPoint(ReadBytes(reader), ReadBytes(reader));
                break;
            case TpmAlgId.Rsa:
                pub.parameters = new RsaParms(ReadSymDef(reader), ReadScheme(reader), reader.ReadUInt16(), reader.ReadUInt32());
                pub.unique = new Tpm2bPublicKeyRsa(ReadBytes(reader));
                break;
            default:
                throw new FormatException($"Unknown public area type {type}");
        }
    }

    private static void WriteSymDef(BinaryWriter writer, SymDefObject symDef)
    {
        symDef ??= new SymDefObject();
        writer.Write((ushort)symDef.Algorithm);
        writer.Write(symDef.KeyBits);
        writer.Write((ushort)symDef.Mode);
    }

    private static SymDefObject ReadSymDef(BinaryReader reader) =>
        new SymDefObject((TpmAlgId)reader.ReadUInt16(), reader.ReadUInt16(), (TpmAlgId)reader.ReadUInt16());

    /// <summary>
    /// Only ECDSA and OAEP survive a round trip in this stub; any other scheme is written as Null
    /// and read back as NullAsymScheme, unlike the real Tpm2Lib, which keeps the scheme.
    /// </summary>
    private static void WriteScheme(BinaryWriter writer, IAsymSchemeUnion scheme)
    {
        switch (scheme)
        {
            case SchemeEcdsa ecdsa:
                writer.Write((ushort)TpmAlgId.Ecdsa);
                writer.Write((ushort)ecdsa.hashAlg);
                break;
            case SchemeOaep oaep:
                writer.Write((ushort)TpmAlgId.Oaep);
                writer.Write((ushort)oaep.hashAlg);
                break;
            default:
                writer.Write((ushort)TpmAlgId.Null);
                break;
        }
    }

    private static IAsymSchemeUnion ReadScheme(BinaryReader reader)
    {
        var alg = (TpmAlgId)reader.ReadUInt16();
        return alg switch
        {
            TpmAlgId.Ecdsa => new SchemeEcdsa((TpmAlgId)reader.ReadUInt16()),
            TpmAlgId.Oaep => new SchemeOaep((TpmAlgId)reader.ReadUInt16()),
            _ => new NullAsymScheme(),
        };
    }
}

public static class Globs
{
    /// <summary>Copies len bytes of from starting at start (len -1: to the end).</summary>
    public static byte[] CopyData(byte[] from, int start = 0, int len = -1)
    {
        if (from == null)
        {
            return null;
        }
        if (len < 0)
        {
            len = from.Length - start;
        }
        var result = new byte[len];
        Array.Copy(from, start, result, 0, len);
        return result;
    }
}
