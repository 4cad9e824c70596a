using System.Timers;

namespace ObmeLia.Utilities
{
    /// <summary>
    /// The timer members WiFiScanner uses, so tests can drive the elapsed event themselves.
    /// </summary>
    public interface ITimer
    {
        void Start();
        void Stop();
        double Interval { get; set; }
        bool AutoReset { get; set; }
        event ElapsedEventHandler Elapsed;
    }
}
