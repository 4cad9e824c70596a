using Common.Logging;
using System;
using System.Diagnostics;

namespace ObmeLia.Utilities
{
    // This class is similar to the Java try-with-resources
    // It starts a timer and writes a log message with the elapsed time when it is disposed
    public class ThresholdTimer : IDisposable
    {
        private Stopwatch stopwatch;
        private string label;
        private ILog logger;
        private double thresholdMilliseconds;
        private ElapsedTimeWrapper elapsedTime;

        /// <summary>
        /// The threshold defaults to 2000 ms. The elapsed time is written to elapsedTime on
        /// dispose, so elapsedTime must not be null.
        /// </summary>
        public ThresholdTimer(ILog logger, string label, ElapsedTimeWrapper elapsedTime, double thresholdMilliseconds = 2000)
        {
            this.logger = logger;
            this.label = label;
            this.thresholdMilliseconds = thresholdMilliseconds;
            this.elapsedTime = elapsedTime;

            stopwatch = Stopwatch.StartNew();
        }
        public void Dispose()
        {
            stopwatch.Stop();
            this.elapsedTime.Millis = stopwatch.ElapsedMilliseconds;

            // Durations at or above the threshold are logged at Info, so 2000 ms with the default
            // counts as exceeded; shorter ones are logged at Debug.
            if (this.elapsedTime.Millis >= thresholdMilliseconds)
            {
                logger.Info($"{label} exceeded threshold; expected <{thresholdMilliseconds}ms, took {this.elapsedTime.Millis}ms");
            }
            else
            {
                logger.Debug($"{label} took {this.elapsedTime.Millis}ms");
            }
        }
    }
}
