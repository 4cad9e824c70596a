/*
 * Linux answer to the admin check for Bluetooth data exchange: always reports it as not enabled.
 */
using ObmeLia.Utilities;

namespace ObmeLia.Linux.Utilities
{
    /// <summary>
    /// Linux implementation of <see cref="IBluetoothDataExchangeUtilities"/>
    /// </summary>
    public class BluetoothDataExchangeUtilities : IBluetoothDataExchangeUtilities
    {
        /// <summary>
        /// Explicit implementation, so it can be called only through an
        /// IBluetoothDataExchangeUtilities reference.
        /// </summary>
        bool IBluetoothDataExchangeUtilities.IsBluetoothDataExchangeEnabledByAdmin()
        {
            return false;
        }
    }
}
