using Common.Logging;
using System;
using System.Diagnostics;

namespace ObmeLia.Utilities
{
    // This class is similar to the Java try-with-resources
    // It starts a timer and writes a log message with the elapsed time when it is disposed
    public class CodeTimer : IDisposable
    {
        private Stopwatch stopwatch;
        private string label;
        private ILog logger;
        /// <summary>
        /// Use in a using block; the timing starts at construction.
        /// </summary>
        public CodeTimer(ILog logger, string label)
        {
            this.logger = logger;
            this.label = label;
            stopwatch = Stopwatch.StartNew();
        }
        /// <summary>
        /// Logs at Info on every dispose, so calling Dispose twice logs twice.
        /// </summary>
        public void Dispose()
        {
            stopwatch.Stop();
            logger.Info($"{label} took {stopwatch.ElapsedMilliseconds}ms");
        }
    }
}
