#nullable enable
using System.IO;
using ObmeLia.Health;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Keeps each user's local data as a JSON file, readable by root only, under
    /// /etc/opt/valnovan/devicehealth/localdata.
    /// </summary>
    public class LocalDataService : ILocalDataService
    {
        private const string LocalDataPath = @"/etc/opt/valnovan/devicehealth/localdata";

        private readonly IFilesystemService filesystemService;
        private readonly ISerializeService serializeService = new SerializeService();

        /// <param name="filesystemService"> Pass in null to allow full Filesystem access. Used for testing only. </param>
        public LocalDataService(IFilesystemService? filesystemService = null)
        {
            this.filesystemService = filesystemService ?? new FilesystemService();
        }

        /// <summary>
        /// Null when nothing has been saved for this user.
        /// </summary>
        public ILocalData? GetLocalData(string userName)
        {
            var path = GetLocalDataFilePath(userName);
            if (!filesystemService.FileExists(path))
            {
                return null;
            }

            return serializeService.ReadObjectFromBytes<LocalData>(filesystemService.ReadAllBytes(path));
        }

        public void SaveLocalData(string userName, ILocalData localData)
        {
            var path = GetLocalDataFilePath(userName);
            filesystemService.CreateDirectory(LocalDataPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            filesystemService.WriteAllBytes(path, serializeService.WriteObjectToArray(localData), UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        private static string GetLocalDataFilePath(string userName)
        {
            return Path.Combine(LocalDataPath, userName + ".json");
        }
    }
}
