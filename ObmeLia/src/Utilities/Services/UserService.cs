#nullable enable
using System;
using System.Security.Cryptography;
using ObmeLia.Health;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Keeps one random salt per user in the local data store.
    /// </summary>
    public class UserService : IUserService
    {
        private readonly ILocalDataService localDataService;

        /// <param name="localDataService"> Pass in null to use the file store under /etc/opt/valnovan/devicehealth. </param>
        public UserService(ILocalDataService? localDataService = null)
        {
            this.localDataService = localDataService ?? new LocalDataService();
        }

        public string GetAndStoreSalt(string userName)
        {
            var storedSalt = localDataService.GetLocalData(userName)?.Salt;
            if (!string.IsNullOrEmpty(storedSalt))
            {
                return storedSalt;
            }

            // 256 random bits from the system's cryptographic generator, as hex.
            var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            localDataService.SaveLocalData(userName, new LocalData(salt));
            return salt;
        }
    }
}
