/*
 * Maps a BluetoothStatus to the lowercase string used in API output; Allowed, Unsupported and
 * PoweredOff get their own strings, and every other value becomes "unknown".
 */
namespace ObmeLia.Enums
{
    public static class BluetoothStatusExtensions
    {
        public static string ToApiString(this BluetoothStatus me)
        {
            switch (me)
            {
                case BluetoothStatus.Allowed:
                    return "allowed";

                case BluetoothStatus.Unsupported:
                    return "unsupported";

                case BluetoothStatus.PoweredOff:
                    return "powered-off";

                default:
                    return "unknown";
            }
        }
    }
}
