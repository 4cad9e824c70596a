/*
 * Drives registration, payload signing, computer-key retrieval and cleanup through
 * RpcClientService, whose connection factory calls a real RegistrationService directly. Errors
 * raised by the service therefore reach the test as client exceptions. xUnit builds a new instance
 * for each test, so each test gets its own temporary directory holding the TPM seed file and the
 * key directory. The constructor must set the seed variable before the TPM services are used, and
 * Dispose restores the earlier value and deletes the directory.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using ObmeLia.Communication.Rpc;
using ObmeLia.Utilities;
using ObmeLia.Utilities.Services;
using Tpm2Lib;
using Xunit;

namespace Security.Tests.ObmeLia;

/// <summary>
/// Registration through the in-process RPC shim over the real registration, TPM (the stand-in, its
/// seed in a temporary file) and key storage services. The seed path is a process-wide variable,
/// so this collection runs alone.
/// </summary>
[UnsupportedOSPlatform("windows")]
[CollectionDefinition(nameof(RegistrationTests), DisableParallelization = true)]
[Collection(nameof(RegistrationTests))]
public sealed class RegistrationTests : IDisposable
{
    /// <summary>
    /// Valid keys are 20 upper-case letters and digits; the failure theory shows that lower case, a
    /// path component or a null compkey all fail validation.
    /// </summary>
    private const string Akey = "AKEYAKEYAKEYAKEY0001";
    private const string Ukey = "UKEYUKEYUKEYUKEY0001";
    private const string Compkey = "COMPKEYCOMPKEY000001";
    private static readonly byte[] Payload = "{\"txid\":\"1\"}"u8.ToArray();

    /// <summary>
    /// Field initializers run before the constructor, so the directory exists and the earlier seed
    /// value is captured before the constructor overwrites it.
    /// </summary>
    private readonly string temp = Directory.CreateTempSubdirectory("registration-").FullName;
    private readonly string previousSeed = Environment.GetEnvironmentVariable(Tpm2Device.SeedPathVariable);
    private readonly string keys;
    private readonly RpcClientService client;

    public RegistrationTests()
    {
        Environment.SetEnvironmentVariable(Tpm2Device.SeedPathVariable, Path.Combine(temp, "seed"));
        // Only the path is chosen here and nothing creates the key directory up front, which is
        // what lets the failure theory assert that it never appears.
        keys = Path.Combine(temp, "keys");
        var registration = new RegistrationService(new TpmConnector(), new TpmService(),
            new KeyStorageService(keys, new FilesystemService()), new ECDsaConnector(), new HashingService());
        client = new RpcClientService(new ShimmedRpcConnectionFactory(registration));
    }

    public void Dispose()
    {
        // A null earlier value removes the variable again.
        Environment.SetEnvironmentVariable(Tpm2Device.SeedPathVariable, previousSeed);
        Directory.Delete(temp, true);
    }

    /// <summary>Checks a Base64 DER ECDSA signature over SHA-256(payload), as any verifier of the data does.</summary>
    private static bool Verifies(string pem, string signatureBase64)
    {
        // The key is filled from the PEM public key that Register returns. VerifyData hashes
        // Payload with SHA-256 itself, and the signature must be a DER sequence, not the raw r and
        // s concatenation.
        using var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return key.VerifyData(Payload, Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
    }

    [Fact]
    public async Task RegisteredKeysVerifyTheSignedPayload()
    {
        // The last assertion proves that the user and computer signatures come from different
        // keys.
        var (user, computer) = await client.Register(Akey, Ukey, Compkey, false);
        var signatures = await client.SignPayload(Akey, Ukey, Payload);

        Assert.True(Verifies(user, signatures.UserSignature));
        Assert.True(Verifies(computer, signatures.ComputerSignature));
        Assert.False(Verifies(user, signatures.ComputerSignature));
    }

    [Fact]
    public async Task ComputerKeyIsKeptPerAkeyUntilReportedMissing()
    {
        // The same Akey with another Ukey yields a new user key but reuses the computer key.
        // Passing true as the last argument forces a new computer key, and later signing must use
        // that new key.
        var (user, computer) = await client.Register(Akey, Ukey, Compkey, false);
        var (otherUser, sameComputer) = await client.Register(Akey, "UKEYUKEYUKEYUKEY0002", Compkey, false);
        var (_, newComputer) = await client.Register(Akey, Ukey, Compkey, true);

        Assert.NotEqual(user, otherUser);
        Assert.Equal(computer, sameComputer);
        Assert.NotEqual(computer, newComputer);
        Assert.True(Verifies(newComputer, (await client.SignPayload(Akey, Ukey, Payload)).ComputerSignature));
    }

    [Fact]
    public async Task LatestCompkeyIsStoredEncryptedAndGivenBack()
    {
        // The second compkey replaces the first, and the compkey file named by Akey must not hold
        // either value in plain text.
        await client.Register(Akey, Ukey, Compkey, false);
        await client.Register(Akey, Ukey, "COMPKEYCOMPKEY000002", false);

        Assert.Equal("COMPKEYCOMPKEY000002", await client.GetComputerKey(Akey));
        Assert.DoesNotContain("COMPKEY", File.ReadAllText(Path.Combine(keys, "compkey-" + Akey)));
    }

    [Fact]
    public async Task CleanupRemovesOnlyTheUserKeys()
    {
        var (_, computer) = await client.Register(Akey, Ukey, Compkey, false);

        // A blank Ukey removes nothing and answers false. The expected listing shows what survives
        // a real cleanup: the compkey file and the encryption and computer key pairs, all named by
        // Akey alone. The user files, named with the Ukey as well, are gone. Signing then yields
        // no user signature but still a valid computer signature.
        Assert.False(await client.CleanupRegistrationData(Akey, " "));
        Assert.True(await client.CleanupRegistrationData(Akey, Ukey));

        Assert.Equal(["compkey-" + Akey, "encryptionprivatekey-" + Akey, "encryptionpublickey-" + Akey, "privatekey-" + Akey, "publickey-" + Akey],
            Directory.GetFiles(keys).Select(Path.GetFileName).Order());
        var signatures = await client.SignPayload(Akey, Ukey, Payload);
        Assert.Null(signatures.UserSignature);
        Assert.True(Verifies(computer, signatures.ComputerSignature));
        Assert.Equal(Compkey, await client.GetComputerKey(Akey));
    }

    [Theory]
    [InlineData("register", "akeyakeyakeyakey0001", Ukey, Compkey, "failed validation")]
    [InlineData("register", Akey, "../UKEYUKEYUKEY00001", Compkey, "failed validation")]
    [InlineData("register", Akey, Ukey, null, "failed validation")]
    [InlineData("sign", "", Ukey, null, "missing parameters")]
    [InlineData("sign", Akey, Ukey, null, "privatekey-" + Akey)]
    [InlineData("compkey", "", null, null, "missing parameters")]
    [InlineData("compkey", Akey, null, null, "Computer key not found")]
    public async Task FailuresReachTheClientAndStoreNothing(string call, string akey, string ukey, string compkey, string message)
    {
        // The cast to Task gives the switch arms one type, since each client call returns a
        // different Task. A sign before registration fails with a message naming the missing
        // private key file. Empty keys fail with missing parameters instead of a validation error.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => call switch
        {
            "register" => (Task)client.Register(akey, ukey, compkey, false),
            "sign" => client.SignPayload(akey, ukey, Payload),
            _ => client.GetComputerKey(akey),
        });

        Assert.Contains(message, error.Message);
        Assert.False(Directory.Exists(keys));
    }
}
