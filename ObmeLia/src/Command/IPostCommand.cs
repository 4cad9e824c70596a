namespace ObmeLia.Command
{
    /// <summary>
    /// A command read from a POST body; Validate throws when its values are not acceptable.
    /// </summary>
    public interface IPostCommand : ICommand
    {
        void Validate();
    }
}
