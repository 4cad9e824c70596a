/*
 * Command carrying a status URI alongside its Status type; the constructor stores the URI
 * unchecked, and there is no Validate.
 */
using System;

namespace ObmeLia.Command
{
    public class StatusCommand : ICommand
    {
        public CommandType Type
        {
            get
            {
                return CommandType.Status;
            }
        }

        public Uri StatusUri { get; internal set; }

        public StatusCommand(Uri statusUri)
        {
            StatusUri = statusUri;
        }
    }
}
