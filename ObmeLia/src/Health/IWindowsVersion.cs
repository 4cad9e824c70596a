namespace ObmeLia.Health
{
    /// <summary>
    /// The operating system version as the API reports it and as a person reads it.
    /// </summary>
    public interface IWindowsVersion
    {
        string API();
        string HumanReadable();
    }
}
