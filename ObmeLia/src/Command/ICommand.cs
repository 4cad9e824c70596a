namespace ObmeLia.Command
{
    /// <summary>
    /// A parsed request; Type tells handlers which kind of command it is.
    /// </summary>
    public interface ICommand
    {
        CommandType Type { get; }
    }
}
