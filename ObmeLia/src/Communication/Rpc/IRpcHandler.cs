using System.Threading.Tasks;

namespace ObmeLia.Communication.Rpc
{
    /// <summary>
    /// Serves one request on the connection and answers on the same connection.
    /// </summary>
    public interface IRpcHandler
    {
        Task Handle(IRpcConnection connection);
    }
}
