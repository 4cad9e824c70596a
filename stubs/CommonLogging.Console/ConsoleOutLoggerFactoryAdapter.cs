// Stand-in for Common.Logging's ConsoleOutLoggerFactoryAdapter, which the .NET Standard build of
// Common.Logging 3.4.1 (the only one served here) lacks: without it no adapter writes anywhere
// visible. LanteLor's appsettings.json names this type in its LogConfiguration section.

using Common.Logging;
using Common.Logging.Configuration;
using Common.Logging.Simple;

namespace CommonLogging.Console;

/// <summary>
/// Creates loggers that write one line per log event to standard output. Reads the usual
/// arguments of the simple adapters: level, showLogName, showDateTime, dateTimeFormat.
/// </summary>
public class ConsoleOutLoggerFactoryAdapter : AbstractSimpleLoggerFactoryAdapter
{
    public ConsoleOutLoggerFactoryAdapter()
        : base(null)
    {
    }

    public ConsoleOutLoggerFactoryAdapter(NameValueCollection properties)
        : base(properties)
    {
    }

    protected override ILog CreateLogger(string name, LogLevel level, bool showLevel, bool showDateTime, bool showLogName, string dateTimeFormat)
    {
        return new ConsoleOutLogger(name, level, showLevel, showDateTime, showLogName, dateTimeFormat);
    }
}
