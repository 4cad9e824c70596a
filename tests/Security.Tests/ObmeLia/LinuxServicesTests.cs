/*
 * Checks the connection, user-salt and disk-encryption services against canned inputs. The inputs
 * are a fake process table that maps inodes to pids and command lines to answers, a fake
 * filesystem holding a /proc/net/tcp text, and a fake local-data store. One ConnectionService over
 * a shared table serves both connection theories. Its decoy rows require a lookup to match both
 * ports, the row's direction and its state, rather than taking the first row with a matching port.
 */
using System.ComponentModel;
using ObmeLia.Health;
using ObmeLia.Utilities.Services;
using Xunit;

namespace Security.Tests.ObmeLia;

public class LinuxServicesTests
{
    /// <summary>
    /// Builds a /proc/net/tcp row in which only the local and remote address, the state and the
    /// inode column vary; every other field is fixed filler.
    /// </summary>
    private static string Row(string local, string remote, string state, int inode) =>
        $"   0: {local} {remote} {state} 00000000:00000000 00:00000000 00000000     0        0 {inode} 1 0000000000000000 100 0 0 10 0";

    /// <summary>
    /// Loopback session 127.0.0.1:43252 -> 127.0.0.1:53106 (both ends listed), with decoys listed
    /// before the rows the lookups must find. Pid = inode + 1000, except inode 500 that nobody holds.
    /// </summary>
    private static readonly ConnectionService Connections = new(
        new FakeProcessTable(null, new() { [100] = 1100, [200] = 1200, [300] = 1300, [400] = 1400 }),
        new FakeFilesystemService("/proc/net/tcp", "  sl  local_address rem_address   st",
            Row("0100007F:CF72", "0100007F:A8F4", "01", 200),  // server's end: local 53106, remote 43252
            Row("0100007F:A8F4", "0100007F:CF73", "01", 400),  // caller's port to another service port
            Row("0100007F:CF72", "00000000:0000", "0A", 100),  // listening on 53106
            Row("0100007F:A924", "0100007F:CF72", "01", 500),  // another local port to 53106
            Row("0100007F:A8F4", "0100007F:CF72", "01", 300))); // caller's end: local 43252, remote 53106

    /// <summary>
    /// For (43252, 53106) the lookup must skip the server-end row with inode 200 and the row with
    /// inode 400, whose remote port differs, and land on inode 300, which gives pid 1300. 43300 is
    /// the local port of the inode-500 row, so a matching row exists, but no process holds it and
    /// the result is null. (53106, 53108) matches no remote port at all.
    /// </summary>
    [Theory]
    [InlineData(43252, 53106, 1300)]
    [InlineData(43300, 53106, null)]
    [InlineData(53106, 53108, null)]
    public void OpenConnectionIsFoundByTheCallersEnd(int sourcePort, int destPort, int? pid)
    {
        Assert.Equal(pid, Connections.GetProcessWithOpenConnection(sourcePort, destPort)?.Id);
    }

    /// <summary>
    /// Established rows with local port 53106 come before the listening row (state 0A, inode 100),
    /// so only the state check lets 53106 resolve to pid 1100.
    /// </summary>
    [Theory]
    [InlineData(53106, 1100)]
    [InlineData(53108, null)]
    public void ListeningProcessIsFoundByPort(int port, int? pid)
    {
        Assert.Equal(pid, Connections.GetProcessFromListeningPort(port)?.Id);
    }

    /// <summary>
    /// A second UserService over the same store must return alice's salt, so the salt is written to
    /// the store rather than held in the service instance. A salt already stored is returned as is,
    /// while dave's empty one must be replaced by a generated value that is also written back.
    /// </summary>
    [Fact]
    public void SaltIsMadeOncePerUserAndKept()
    {
        var store = new FakeLocalDataService();
        store.Data["carol"] = new LocalData("stored");
        store.Data["dave"] = new LocalData("");
        var users = new UserService(store);

        var salt = users.GetAndStoreSalt("alice");

        Assert.Equal(salt, new UserService(store).GetAndStoreSalt("alice"));
        Assert.NotEqual(salt, users.GetAndStoreSalt("bob"));
        Assert.Equal("stored", users.GetAndStoreSalt("carol"));
        Assert.NotEmpty(users.GetAndStoreSalt("dave"));
        Assert.Equal(users.GetAndStoreSalt("dave"), store.Data["dave"].Salt);
    }

    private const string FindMnt = "findmnt -n -v -o SOURCE /";
    /// <summary>
    /// The device path here is quoted and has no trailing newline, so the service must trim
    /// findmnt's output before it builds this command.
    /// </summary>
    private const string CryptSetup = "cryptsetup status \"/dev/mapper/root\"";

    /// <summary>
    /// Each row gives the findmnt answer, the cryptsetup answer and the expected result; an
    /// exception object makes that command fail. Only a LUKS type under a /dev/mapper source
    /// counts. PLAIN is therefore false, a plain partition never reaches cryptsetup, and any failed
    /// command yields false instead of throwing.
    /// </summary>
    public static TheoryData<object, object, bool> RootDevices => new()
    {
        { "/dev/mapper/root\n", "/dev/mapper/root is active and is in use.\n  type:    LUKS2\n  cipher:  aes-xts-plain64\n", true },
        { "/dev/mapper/root\n", "/dev/mapper/root is active.\n  type:    PLAIN\n  cipher:  aes-cbc-essiv:sha256\n", false },
        { "/dev/sda2\n", null, false },
        { new Win32Exception(2), null, false },
        { "/dev/mapper/root\n", new InvalidOperationException("exit code 4"), false },
    };

    /// <summary>A null cryptsetup answer means it must not be called.</summary>
    [Theory]
    [MemberData(nameof(RootDevices))]
    public void EncryptionIsLuksUnderTheRootFilesystem(object rootSource, object cryptSetupStatus, bool enabled)
    {
        var commands = new Dictionary<string, object> { [FindMnt] = rootSource };
        if (cryptSetupStatus != null)
        {
            commands[CryptSetup] = cryptSetupStatus;
        }

        Assert.Equal(enabled, new LuksEncryptionService(new FakeProcessTable(commands)).IsEnabled());
    }
}
