/*
 * Parameterless command whose only content is its NotifyUpdate command type.
 */
namespace ObmeLia.Command
{
    public class NotifyUpdateCommand : ICommand
    {
        public CommandType Type
        {
            get
            {
                return CommandType.NotifyUpdate;
            }
        }
    }
}
