#nullable enable
using System;
using System.Linq;
using System.Net.NetworkInformation;
using Common.Logging;
using ObmeLia.Extensions;
using ObmeLia.Tcp;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Finds the local process at one end of a TCP session through the kernel's IPv4 table
    /// (/proc/net/tcp): the session gives a socket inode, the inode a pid, the pid the process.
    /// </summary>
    public class ConnectionService : IConnectionService
    {
        private static readonly ILog logger = LogManager.GetLogger<ConnectionService>();

        private readonly IProcessService processService;
        private readonly IFilesystemService? filesystemService;

        /// <param name="filesystemService"> Pass in null to allow full Filesystem access. Used for testing only. </param>
        public ConnectionService(IProcessService processService, IFilesystemService? filesystemService = null)
        {
            this.processService = processService;
            this.filesystemService = filesystemService;
        }

        public IProcess? GetProcessFromListeningPort(int port)
        {
            return GetProcessFromEntry(entry => entry.State == TcpState.Listen
                                                && entry.LocalEndpoint.Port == port);
        }

        public IProcess? GetProcessWithOpenConnection(int sourcePort, int destPort)
        {
            // On loopback both ends of a session are listed; only the end whose local port is
            // sourcePort belongs to the process at that end.
            return GetProcessFromEntry(entry => entry.State == TcpState.Established
                                                && entry.LocalEndpoint.Port == sourcePort
                                                && entry.RemoteEndpoint.Port == destPort);
        }

        private IProcess? GetProcessFromEntry(Func<TcpEntry, bool> match)
        {
            var entry = new TcpTable(filesystemService).Entries.FirstOrDefault(match);
            if (entry == null)
            {
                logger.Debug("No matching TCP session found");
                return null;
            }

            var processId = processService.GetProcessIdFromSocketInode(entry.Inode, filesystemService);
            if (processId == null)
            {
                logger.Debug($"No process found holding socket inode {entry.Inode}");
                return null;
            }

            return processService.GetProcessById(processId.Value);
        }
    }
}
