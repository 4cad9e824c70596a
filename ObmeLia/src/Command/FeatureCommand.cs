/*
 * Holds the feature ID, which CommandParser requires to be non-empty for the feature action.
 */
namespace ObmeLia.Command
{
    public class FeatureCommand : ICommand
    {
        public CommandType Type
        {
            get { return CommandType.Feature; }
        }

        public string FeatureID { get; internal set; }

        public FeatureCommand(string featureId)
        {
            FeatureID = featureId;
        }
    }
}
