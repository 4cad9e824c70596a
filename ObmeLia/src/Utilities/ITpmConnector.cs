using ObmeLia.Extensions;

namespace ObmeLia.Utilities
{
    /// <summary>
    /// Opens a connection to the TPM; the caller disposes the returned ITpm.
    /// </summary>
    public interface ITpmConnector
    {
        ITpm Connect();
    }
}
