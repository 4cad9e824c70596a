/*
 * Exercises KeyStorageService against a real temporary directory. Names that are not one plain
 * file name are refused, keys are stored with owner-only permissions and read back, and neither
 * deletes nor reads reach outside the key root.
 */
using System.Runtime.Versioning;
using ObmeLia.Utilities.Services;
using Xunit;

namespace Security.Tests.ObmeLia;

/// <summary>
/// Unix file modes are asserted, so the class is marked as not supported on Windows.
/// </summary>
[UnsupportedOSPlatform("windows")]
public sealed class KeyStorageServiceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary parent; the keys root inside it is not created up
    /// front, and Dispose removes the whole parent.
    /// </summary>
    private readonly string parent = Directory.CreateTempSubdirectory("keystore-").FullName;
    private readonly string root;
    private readonly KeyStorageService storage;

    public KeyStorageServiceTests()
    {
        root = Path.Combine(parent, "keys");
        storage = new KeyStorageService(root, new FilesystemService());
    }

    public void Dispose() => Directory.Delete(parent, true);

    [Theory]
    [InlineData("..")]
    [InlineData("a/b")]
    [InlineData(@"a\b")]
    [InlineData(" ")]
    public void NamesThatAreNotOneFileAreRefused(string name)
    {
        // Both calls must throw ArgumentException, and neither may create the root directory
        // first.
        Assert.Throws<ArgumentException>(() => storage.StoreKey(name, [1]));
        Assert.Throws<ArgumentException>(() => storage.RetrieveKey(name));
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public void KeyIsStoredOwnerOnlyReadBackAndDeleted()
    {
        byte[] key = [1, 2, 3, 250];

        storage.StoreKey("compkey", key);

        var file = Path.Combine(root, "compkey");
        // The root must be created as 0700 and the key file as 0600.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute, File.GetUnixFileMode(root));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
        Assert.Equal(key, File.ReadAllBytes(file));
        Assert.Equal(key, storage.RetrieveKey("compkey"));
        Assert.Equal(key, storage.TryRetrieveKey("compkey"));

        var outside = Path.Combine(parent, "compkey");
        File.WriteAllBytes(outside, key);
        // A missing name and a name escaping the root are skipped without an exception, so the
        // copy in the parent survives.
        storage.DeleteKeys(["compkey", "missing", "../compkey"]);

        Assert.False(File.Exists(file));
        Assert.True(File.Exists(outside));
        Assert.Throws<FileNotFoundException>(() => storage.RetrieveKey("compkey"));
    }

    [Theory]
    [InlineData("../secret")]
    [InlineData("missing")]
    public void TryRetrieveGivesNullOutsideTheRootOrForMissingKey(string name)
    {
        // A readable file just outside the root shows that TryRetrieveKey returns null rather than
        // following the dot-dot path.
        File.WriteAllBytes(Path.Combine(parent, "secret"), [7]);

        Assert.Null(storage.TryRetrieveKey(name));
    }
}
