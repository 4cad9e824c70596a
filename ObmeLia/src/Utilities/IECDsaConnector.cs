using ObmeLia.Extensions;

namespace ObmeLia.Utilities
{
    /// <summary>
    /// Opens the named key pair for signing; the caller disposes the returned IECDsa.
    /// </summary>
    public interface IECDsaConnector
    {
        IECDsa Connect(string keypairName);
    }
}
