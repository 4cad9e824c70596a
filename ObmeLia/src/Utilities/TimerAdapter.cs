/*
 * Exposes System.Timers.Timer through ITimer by explicit interface members that forward to the
 * inherited Start, Stop, Interval, AutoReset and Elapsed, so those ITimer members are reachable
 * only through an ITimer reference while the instance still behaves as an ordinary Timer.
 */
using System.Timers;
using Timer = System.Timers.Timer;

namespace ObmeLia.Utilities
{
    public class TimerAdapter : Timer, ITimer
    {
        void ITimer.Start()
        {
            Start();
        }

        void ITimer.Stop()
        {
            Stop();
        }

        double ITimer.Interval
        {
            get
            {
                return Interval;
            }
            set
            {
                Interval = value;
            }
        }

        bool ITimer.AutoReset
        {
            get
            {
                return AutoReset;
            }
            set
            {
                AutoReset = value;
            }
        }

        event ElapsedEventHandler ITimer.Elapsed
        {
            add => Elapsed += value;
            remove => Elapsed -= value;
        }
    }
}
