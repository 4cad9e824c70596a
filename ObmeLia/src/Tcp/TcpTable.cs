using ObmeLia.Configuration;
using ObmeLia.Utilities.Services;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLia.Tcp
{
    /// <summary>
    /// Represents the TCP data held by the Linux kernel.
    /// </summary>
    public class TcpTable
    { 
        public TcpTable(IFilesystemService? filesystemService = null)
        {
            if (filesystemService == null)
            {
                filesystemService = new FilesystemService();
            }

            // Only IPv4 sessions are read, because IPv6 ones are in /proc/net/tcp6. Any bad row
            // throws, and the whole table is not built.
            var rows = filesystemService.ReadAllLines(Constants.Linux.Tcp.TablePath).Skip(1).ToArray(); // Ignore header row.

            Entries = new(rows.Length);
            foreach (string row in rows)
            {
                Entries.Add(new(row));
            }
        }

        /// <summary>
        /// List of parsed TcpEntries, organized in the same order they appear in the table.
        /// </summary>
        public List<TcpEntry> Entries { get; }

    }
}
