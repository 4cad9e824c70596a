using ObmeLia.Extensions;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// File and directory access, so readers of /proc and the key store can be tested without the
    /// real filesystem.
    /// </summary>
    public interface IFilesystemService
    {
        string[] ReadAllLines(string path);
        byte[] ReadAllBytes(string path);
        void WriteAllBytes(string path, byte[] bytes, UnixFileMode mode);
        bool FileExists(string path);
        void DeleteFile(string path);
        DirectoryInfo CreateDirectory(string path, UnixFileMode mode);
        IEnumerable<IDirectoryInfo> GetDirectories(string path);
        IEnumerable<IFileInfo> GetFiles(string path);
    }
}
