#nullable enable
using ObmeLia.Extensions;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Finds the local process at one end of a TCP session from its port numbers.
    /// </summary>
    public interface IConnectionService
    {
        /// <summary>
        /// Get the process listening on a port, or null when no process listens on it
        /// </summary>
        IProcess? GetProcessFromListeningPort(int port);

        /// <summary>
        /// Get the process owning the open connection from sourcePort (its local port) to destPort
        /// (the remote port), or null when no such connection is open
        /// </summary>
        IProcess? GetProcessWithOpenConnection(int sourcePort, int destPort);
    }
}
