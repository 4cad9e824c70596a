namespace ObmeLia.Communication.Rpc
{
    /// <summary>
    /// A response that can carry an error message in place of its result.
    /// </summary>
    public interface IRpcResponse
    {
        string ErrorMessage { get; set; }
    }
}
