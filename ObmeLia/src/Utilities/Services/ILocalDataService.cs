using ObmeLia.Health;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Local security data is kept per user, so the same user name must be passed to both get and
    /// save.
    /// </summary>
    public interface ILocalDataService
    {
        /// <summary>
        /// Retrieve the local data section storing security information
        /// </summary>
        /// <param name="userName">The current user name</param>
        ILocalData GetLocalData(string userName);

        /// <summary>
        /// Save the local data section
        /// </summary>
        /// <param name="userName">The current user name</param>
        /// <param name="localData">The local data section</param>
        void SaveLocalData(string userName, ILocalData localData);
    }
}
