using System.Threading.Tasks;

namespace ObmeLia.Communication.Rpc
{
    /// <summary>
    /// Opens a connection to the RPC endpoint named by the pipe name.
    /// </summary>
    public interface IRpcConnectionFactory
    {
        Task<IRpcConnection> SecureConnectAsync(string pipeName);
    }
}
