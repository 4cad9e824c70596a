/*
 * Feeds TcpTable a /proc/net/tcp text through a fake filesystem and checks the parsed entries. It
 * also checks that one malformed row makes the constructor throw ArgumentException. The header
 * line is skipped, and each row yields its slot number, endpoints, state and inode.
 */
using System.Net;
using System.Net.NetworkInformation;
using ObmeLia.Tcp;
using Xunit;

namespace Security.Tests.ObmeLia;

public class TcpTableTests
{
    private const string Header = "  sl  local_address rem_address   st tx_queue rx_queue tr tm->when retrnsmt   uid  timeout inode";

    [Fact]
    public void RowsOfProcNetTcpAreParsed()
    {
        var table = new TcpTable(new FakeFilesystemService("/proc/net/tcp", Header,
            "   0: 0100007F:CF72 00000000:0000 0A 00000000:00000000 00:00000000 00000000     0        0 41258 1 0000000000000000 100 0 0 10 0",
            "  11: 0F02000A:CF72 0100007F:A8F4 01 00000000:00000000 00:00000000 00000000  1000        0 18446744073709551615 1 0000000000000000 20 4 30 10 -1",
            "  12: 00000000:0016 00000000:0000 0C 00000000:00000000 00:00000000 00000000     0        0 0 1 0000000000000000 100 0 0 10 0"));

        Assert.Collection(table.Entries,
            listen =>
            {
                // RowId comes from the slot number before the colon, here 0 and then 11.
                Assert.Equal(0, listen.RowId);
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, 53106), listen.LocalEndpoint);
                Assert.Equal(new IPEndPoint(IPAddress.Any, 0), listen.RemoteEndpoint);
                Assert.Equal(TcpState.Listen, listen.State);
                Assert.Equal(41258UL, listen.Inode);
            },
            open =>
            {
                Assert.Equal(11, open.RowId);
                Assert.Equal(new IPEndPoint(IPAddress.Parse("10.0.2.15"), 53106), open.LocalEndpoint);
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, 43252), open.RemoteEndpoint);
                Assert.Equal(TcpState.Established, open.State);
                Assert.Equal(ulong.MaxValue, open.Inode);
            },
            newSyn => Assert.Equal(TcpState.Unknown, newSyn.State));
    }

    /// <summary>
    /// A row cut short, an address without its port, or state 0D each fail the whole table, while
    /// 0C is accepted as Unknown in the test above.
    /// </summary>
    [Theory]
    [InlineData("   0: 0100007F:CF72 00000000:0000 0A 00000000:00000000")]
    [InlineData("   0: 0100007F 00000000:0000 0A 00000000:00000000 00:00000000 00000000     0        0 41258 1")]
    [InlineData("   0: 0100007F:CF72 00000000 0A 00000000:00000000 00:00000000 00000000     0        0 41258 1")]
    [InlineData("   0: 0100007F:CF72 00000000:0000 0D 00000000:00000000 00:00000000 00000000     0        0 41258 1")]
    public void BadRowFailsTheTable(string row)
    {
        Assert.Throws<ArgumentException>(() => new TcpTable(new FakeFilesystemService("/proc/net/tcp", Header, row)));
    }
}
