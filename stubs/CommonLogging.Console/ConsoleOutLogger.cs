// Stand-in for Common.Logging's ConsoleOutLogger (see ConsoleOutLoggerFactoryAdapter.cs).

using System.Text;
using Common.Logging;
using Common.Logging.Simple;

namespace CommonLogging.Console;

/// <summary>Writes each log event (level, logger name, message, exception) to standard output.</summary>
public class ConsoleOutLogger : AbstractSimpleLogger
{
    public ConsoleOutLogger(string logName, LogLevel logLevel, bool showLevel, bool showDateTime, bool showLogName, string dateTimeFormat)
        : base(logName, logLevel, showLevel, showDateTime, showLogName, dateTimeFormat)
    {
    }

    protected override void WriteInternal(LogLevel level, object message, Exception exception)
    {
        var sb = new StringBuilder();
        FormatOutput(sb, level, message, exception);
        System.Console.Out.WriteLine(sb.ToString());
    }
}
