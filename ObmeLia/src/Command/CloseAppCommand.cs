/*
 * Holds a close-app request: the calling process file name and a retry interval in milliseconds,
 * cast from long to int.
 */
using ObmeLia.Configuration;
using System;

namespace ObmeLia.Command
{
    public class CloseAppCommand : ICommand
    {
        public CommandType Type
        {
            get { return CommandType.CloseApp; }
        }

        public string CallingProcessFileName { get; private set; }
        public int CloseCommandInterval { get; private set; }

        public CloseAppCommand(string callingProcessFileName, long? closeCommandInterval = null)
        {
            CallingProcessFileName = callingProcessFileName;
            // When no interval is given, Constants.CloseAppRetry.IntervalInMillis (5 * 1000, so
            // 5000 ms) is used.
            CloseCommandInterval = (int)(closeCommandInterval ?? Constants.CloseAppRetry.IntervalInMillis);
        }
    }
}
