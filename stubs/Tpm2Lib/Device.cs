// Stand-in for Microsoft's TSS.MSR Tpm2Lib library and the TPM device behind it, written for this
// project from its callers (ObmeLia's TpmConnector, TpmAdapter, TpmService).
// This file: the device, which here IS the TPM, done in software. Its one persistent secret is a
// random seed kept in a root-only file (TPM2LIB_STANDIN_SEED overrides the path); primary keys are
// derived from it, and the private parts of keys created under a primary are wrapped (AES-256-GCM)
// under that primary, so a key created through one connection or process loads in a later one.

using System.Security.Cryptography;

#pragma warning disable CA1416 // Unix file modes: this stand-in TPM runs on Linux.

namespace Tpm2Lib;

/// <summary>A connection to a TPM: holds the TPM's seed and the objects loaded through it.</summary>
public abstract class Tpm2Device : IDisposable
{
    /// <summary>Environment variable that overrides where the seed file is kept.</summary>
    public const string SeedPathVariable = "TPM2LIB_STANDIN_SEED";
    public const string DefaultSeedPath = "/var/lib/tpm2lib-standin/seed";

    private const int SeedSize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly Dictionary<uint, LoadedObject> objects = new();
    private uint nextHandle = 0x80000000; // transient object handles
    private byte[] seed;

    /// <summary>Opens the TPM: reads its seed, making one on first use.</summary>
    public virtual void Connect()
    {
        seed ??= LoadSeed();
    }

    public virtual void Dispose()
    {
        foreach (var loaded in objects.Values)
        {
            loaded.Key?.Dispose();
        }
        objects.Clear();
        seed = null;
    }

    internal TpmHandle CreatePrimary(TpmHandle hierarchy, SensitiveCreate inSensitive, TpmPublic inPublic, out TpmPublic outPublic)
    {
        // Same hierarchy, template and sensitive data: same storage key.
        using var derivation = new MemoryStream();
        using (var writer = new BinaryWriter(derivation))
        {
            writer.Write("tpm2lib-standin primary");
            writer.Write(hierarchy.handle);
            Marshaller.WriteBytes(writer, inPublic.GetTpmRepresentation());
            Marshaller.WriteBytes(writer, inSensitive?.userAuth);
            Marshaller.WriteBytes(writer, inSensitive?.data);
        }
        var storageKey = HMACSHA256.HashData(Seed, derivation.ToArray());

        outPublic = inPublic;
        return Add(new LoadedObject(inPublic, null, storageKey));
    }

    internal TpmPrivate Create(TpmHandle parentHandle, TpmPublic inPublic, out TpmPublic outPublic)
    {
        var parent = Get(parentHandle);
        if (parent.StorageKey == null)
        {
            throw new InvalidOperationException("The parent handle is not a storage key");
        }

        byte[] keyMaterial;
        switch (inPublic.parameters)
        {
            case EccParms ecc:
                using (var key = ECDsa.Create(Curve(ecc.curveID)))
                {
                    var parameters = key.ExportParameters(true);
                    keyMaterial = parameters.D;
                    outPublic = new TpmPublic(inPublic.nameAlg, inPublic.objectAttributes, inPublic.authPolicy,
                                              inPublic.parameters, new EccPoint(parameters.Q.X, parameters.Q.Y));
                }
                break;
            case RsaParms rsa:
                using (var key = RSA.Create(rsa.keyBits))
                {
                    keyMaterial = key.ExportRSAPrivateKey();
                    outPublic = new TpmPublic(inPublic.nameAlg, inPublic.objectAttributes, inPublic.authPolicy,
                                              inPublic.parameters, new Tpm2bPublicKeyRsa(key.ExportParameters(false).Modulus));
                }
                break;
            default:
                throw new NotSupportedException("Only ECC and RSA keys are supported");
        }

        // The public area is authenticated with the private part, so the two only load together.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        var cipherText = new byte[keyMaterial.Length];
        using (var aes = new AesGcm(parent.StorageKey, TagSize))
        {
            aes.Encrypt(nonce, keyMaterial, cipherText, tag, outPublic.GetTpmRepresentation());
        }
        CryptographicOperations.ZeroMemory(keyMaterial);

        return new TpmPrivate([.. nonce, .. tag, .. cipherText]);
    }

    internal TpmHandle Load(TpmHandle parentHandle, TpmPrivate inPrivate, TpmPublic inPublic)
    {
        var parent = Get(parentHandle);
        if (parent.StorageKey == null)
        {
            throw new InvalidOperationException("The parent handle is not a storage key");
        }

        var blob = inPrivate.buffer;
        if (blob == null || blob.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The private area is malformed");
        }
        var keyMaterial = new byte[blob.Length - NonceSize - TagSize];
        using (var aes = new AesGcm(parent.StorageKey, TagSize))
        {
            // Throws AuthenticationTagMismatchException when the blob was not made under this
            // parent (or this TPM's seed) or does not belong to this public area.
            aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize + TagSize),
                        blob.AsSpan(NonceSize, TagSize), keyMaterial, inPublic.GetTpmRepresentation());
        }

        AsymmetricAlgorithm key;
        switch (inPublic.parameters)
        {
            case EccParms ecc:
                var point = (EccPoint)inPublic.unique;
                key = ECDsa.Create(new ECParameters
                {
                    Curve = Curve(ecc.curveID),
                    D = keyMaterial,
                    Q = new ECPoint { X = point.x, Y = point.y },
                });
                break;
            case RsaParms:
                var rsa = RSA.Create();
                rsa.ImportRSAPrivateKey(keyMaterial, out _);
                key = rsa;
                break;
            default:
                throw new NotSupportedException("Only ECC and RSA keys are supported");
        }
        CryptographicOperations.ZeroMemory(keyMaterial);

        return Add(new LoadedObject(inPublic, key, null));
    }

    internal T GetKey<T>(TpmHandle handle) where T : AsymmetricAlgorithm =>
        Get(handle).Key as T ?? throw new InvalidOperationException($"Handle 0x{handle.handle:X8} is not a {typeof(T).Name} key");

    internal TpmPublic GetPublic(TpmHandle handle) => Get(handle).Public;

    internal bool Flush(TpmHandle handle)
    {
        if (handle == null || !objects.Remove(handle.handle, out var loaded))
        {
            return false;
        }
        loaded.Key?.Dispose();
        return true;
    }

    private byte[] Seed => seed ?? throw new InvalidOperationException("The TPM device is not connected");

    private TpmHandle Add(LoadedObject loaded)
    {
        var handle = nextHandle++;
        objects.Add(handle, loaded);
        return new TpmHandle(handle);
    }

    private LoadedObject Get(TpmHandle handle)
    {
        _ = Seed;
        if (handle == null || !objects.TryGetValue(handle.handle, out var loaded))
        {
            throw new InvalidOperationException($"Handle 0x{handle?.handle:X8} is not loaded");
        }
        return loaded;
    }

    private static ECCurve Curve(EccCurve curveID) => curveID switch
    {
        EccCurve.NistP256 => ECCurve.NamedCurves.nistP256,
        _ => throw new NotSupportedException($"ECC curve {curveID} is not supported"),
    };

    /// <summary>Reads the seed file, or makes it (root-only) when it does not exist yet.</summary>
    private static byte[] LoadSeed()
    {
        var path = Environment.GetEnvironmentVariable(SeedPathVariable);
        if (string.IsNullOrEmpty(path))
        {
            path = DefaultSeedPath;
        }

        if (!File.Exists(path))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)),
                                      UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Written aside and moved in without overwriting, so two first users agree on one seed.
            var temp = $"{path}.{Environment.ProcessId}.tmp";
            using (var stream = new FileStream(temp, new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            }))
            {
                stream.Write(RandomNumberGenerator.GetBytes(SeedSize));
            }
            try
            {
                File.Move(temp, path, overwrite: false);
            }
            catch (IOException) when (File.Exists(path))
            {
                File.Delete(temp);
            }
        }

        var seed = File.ReadAllBytes(path);
        if (seed.Length != SeedSize)
        {
            throw new CryptographicException($"The TPM seed file {path} is damaged");
        }
        return seed;
    }

    private sealed record LoadedObject(TpmPublic Public, AsymmetricAlgorithm Key, byte[] StorageKey);
}

/// <summary>The Linux TPM character device (e.g. /dev/tpmrm0). The stand-in needs no such device.</summary>
public class LinuxTpmDevice : Tpm2Device
{
    public readonly string DevicePath;

    public LinuxTpmDevice(string devicePath = "/dev/tpmrm0")
    {
        this.DevicePath = devicePath;
    }
}
