namespace ObmeLia.Enums
{
    /// <summary>
    /// State of the device's Bluetooth, reported through ToApiString.
    /// </summary>
    public enum BluetoothStatus
    {
        Allowed,
        Unsupported,
        PoweredOff,
        Unknown
    }
}
