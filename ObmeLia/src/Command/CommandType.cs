/*
 * Names the command kinds; parsed commands expose one through their Type property.
 */
namespace ObmeLia.Command
{
    public enum CommandType
    {
        Report,
        Status,
        CloseApp,
        NotifyUpdate,
        Feature,
        Register,
        BluetoothAdvertisement
    }
}
