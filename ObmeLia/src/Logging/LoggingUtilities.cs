/*
 * Masks a string for logs by keeping only a short tail behind "..."; an empty string comes back
 * unchanged.
 */
using Common.Logging;
using System;

namespace ObmeLia.Logging
{
    public class LoggingUtilities
    {
        public static string Redact(string value)
        {
            var valueLength = value.Length;

            if (valueLength > 0)
            {
                // A quarter of the length, capped at six, stays visible: 40 chars keep 6, 12 keep
                // 3, and fewer than 4 keep none, leaving just "...".
                var unredactedLength = Math.Min(6, valueLength / 4);
                return "..." + value.Substring(valueLength - unredactedLength);
            }

            return value;
        }
    }
}
