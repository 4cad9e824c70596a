/*
 * Declares one yes-or-no query: whether an administrator has enabled Bluetooth data exchange.
 */
namespace ObmeLia.Utilities
{
    public interface IBluetoothDataExchangeUtilities
    {
        bool IsBluetoothDataExchangeEnabledByAdmin();
    }
}
