namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Salt lookup; repeated calls for the same user return the stored value, so results stay
    /// stable across runs.
    /// </summary>
    public interface IUserService
    {
        /// <summary>
        /// Generates a random salt number and stores it in the registry.  If a salt already exists for this user
        /// it will be returned instead.
        /// </summary>
        /// <param name="userName">user's identification in the host machine environment (i.e windows: 'MyDomain\myuser')</param>
        string GetAndStoreSalt(string userName);
    }
}
