/*
 * Mutable holder for a millisecond count; ThresholdTimer.Dispose writes the measured time here.
 */
namespace ObmeLia.Utilities
{
    public class ElapsedTimeWrapper
    {
        public long Millis { get; set; }
    }
}
