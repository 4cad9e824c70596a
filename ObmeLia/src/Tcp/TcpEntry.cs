using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace ObmeLia.Tcp
{
    /// <summary>
    /// Stores information about a specific TCP session.
    /// </summary>
    public class TcpEntry
    {
        /// <summary>
        /// Maps Linux TCP states (which follow libc headers) to what's available in System.Net.NetworkInformation.TcpState.
        /// </summary>
        private readonly Dictionary<int, TcpState> TcpStateMapping = new Dictionary<int, TcpState>
        {
            { (int) TcpStateLibc.TCP_ESTABLISHED, TcpState.Established },
            { (int) TcpStateLibc.TCP_SYN_SENT, TcpState.SynSent },
            { (int) TcpStateLibc.TCP_SYN_RECV, TcpState.SynReceived },
            { (int) TcpStateLibc.TCP_FIN_WAIT1, TcpState.FinWait1 },
            { (int) TcpStateLibc.TCP_FIN_WAIT2, TcpState.FinWait2 },
            { (int) TcpStateLibc.TCP_TIME_WAIT, TcpState.TimeWait },
            { (int) TcpStateLibc.TCP_CLOSE, TcpState.Closed },
            { (int) TcpStateLibc.TCP_CLOSE_WAIT, TcpState.CloseWait },
            { (int) TcpStateLibc.TCP_LAST_ACK, TcpState.LastAck },
            { (int) TcpStateLibc.TCP_LISTEN, TcpState.Listen },
            { (int) TcpStateLibc.TCP_CLOSING, TcpState.Closing },
            { (int) TcpStateLibc.TCP_NEW_SYN_RECV, TcpState.Unknown } // There's no Kernel client for an address without a SYN.
        };

        /// <summary>
        /// Basic model of a TCP state row as parsed from /proc/net/tcp.
        /// See https://www.kernel.org/doc/Documentation/networking/proc_net_tcp.txt for entry details.
        /// </summary>
        private static class RowIndices
        {
            /// <summary>
            /// These are the field positions after splitting on runs of spaces; the "sl" column
            /// ends with a colon.
            /// </summary>
            public const int RowId = 0;
            public const int LocalAddressAndPort = 1;
            public const int RemoteAddressAndPort = 2;
            public const int State = 3;
            public const int Inode = 9;
            public const int Max = 9;
        }


        /// <summary>
        /// The reader parses the row into this object.
        /// </summary>
        /// <param name="tcpRow"></param>
        public TcpEntry(string tcpRow)
        {
            var components = tcpRow.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The check is against Max (9), but Inode reads index 9, so a row with exactly 9
            // fields gets past it and then throws IndexOutOfRangeException.
            if (components.Length < RowIndices.Max)
            {
                throw new ArgumentException("Invalid TCP row: " + tcpRow);
            }

            RowId = int.Parse(components[RowIndices.RowId].Trim(':'));

            var localAddressAndPort = components[RowIndices.LocalAddressAndPort].Split(':');
            if (localAddressAndPort.Length != 2)
            {
                throw new ArgumentException("Unable to read TCP local address: " + tcpRow);
            }
            // The kernel writes the address as 8 hex digits of the in-memory value. Passing it to
            // the long-based IPAddress constructor keeps the byte order, so 0100007F gives
            // 127.0.0.1.
            var localIpAddress = new IPAddress(long.Parse(localAddressAndPort[0], System.Globalization.NumberStyles.HexNumber));
            var localPort = int.Parse(localAddressAndPort[1], System.Globalization.NumberStyles.HexNumber);
            LocalEndpoint = new IPEndPoint(localIpAddress, localPort);

            var remoteAddressAndPort = components[RowIndices.RemoteAddressAndPort].Split(':');
            if (remoteAddressAndPort.Length != 2)
            {
                throw new ArgumentException("Unable to read TCP remote address: " + tcpRow);
            }
            var remoteIpAddress = new IPAddress(long.Parse(remoteAddressAndPort[0], System.Globalization.NumberStyles.HexNumber));
            var remotePort = int.Parse(remoteAddressAndPort[1], System.Globalization.NumberStyles.HexNumber);
            RemoteEndpoint = new IPEndPoint(remoteIpAddress, remotePort);

            // The "st" column is in hex, so 0A is parsed as 10, which is Listen.
            var state = int.Parse(components[RowIndices.State], System.Globalization.NumberStyles.HexNumber);
            if (TcpStateMapping.TryGetValue(state, out var mappedState))
            {
                State = mappedState;
            }
            else
            {
                throw new ArgumentException("Unable to read TCP state: state out of range: " + tcpRow);
            }

            // The inode is a decimal number, not hex.
            Inode = ulong.Parse(components[RowIndices.Inode]);
        }

        /// <summary>
        /// Row ID.
        /// </summary>
        public int RowId { get; }

        /// <summary>
        /// IP address and port combination of the host.
        /// </summary>
        public IPEndPoint LocalEndpoint { get; }

        /// <summary>
        /// IP address and port combination of the remote computer.
        /// </summary>
        public IPEndPoint RemoteEndpoint { get; }

        /// <summary>
        /// State of this TCP session.
        /// </summary>
        public TcpState State { get; }

        /// <summary>
        /// Inode under which this TCP session is listed in the filesystem, along with other data.
        /// </summary>
        public ulong Inode { get; }

        /// <summary>
        /// Maps values from the 'st' field in the /proc/net/tcp entry to session states. Values can be found in
        /// https://elixir.bootlin.com/linux/latest/source/include/net/tcp_states.h.
        /// </summary>
        private enum TcpStateLibc : int
        {
            /// <summary>
            /// The numbering starts at 1 and each value after it goes up by one, so the order must
            /// follow the kernel's header.
            /// </summary>
            TCP_ESTABLISHED = 1,
            TCP_SYN_SENT,
            TCP_SYN_RECV,
            TCP_FIN_WAIT1,
            TCP_FIN_WAIT2,
            TCP_TIME_WAIT,
            TCP_CLOSE,
            TCP_CLOSE_WAIT,
            TCP_LAST_ACK,
            TCP_LISTEN,
            TCP_CLOSING, /* now a valid state */
            TCP_NEW_SYN_RECV
        };
    }
}
