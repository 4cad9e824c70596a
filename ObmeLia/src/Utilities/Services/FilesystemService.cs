using ObmeLia.Extensions;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// IFilesystemService over the real filesystem.
    /// </summary>
    public class FilesystemService : IFilesystemService
    {
        public string[] ReadAllLines(string path)
        {
            return File.ReadAllLines(path);
        }

        public byte[] ReadAllBytes(string path)
        {
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// The mode is given to a file this call creates; an existing file keeps its mode.
        /// </summary>
        public void WriteAllBytes(string path, byte[] bytes, UnixFileMode mode)
        {
            var options = new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                UnixCreateMode = mode
            };
            using (var stream = new FileStream(path, options))
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public void DeleteFile(string path)
        {
            File.Delete(path);
        }

        /// <summary>
        /// The mode is given to each directory this call creates; an existing directory is returned
        /// as it is.
        /// </summary>
        public DirectoryInfo CreateDirectory(string path, UnixFileMode mode)
        {
            return Directory.CreateDirectory(path, mode);
        }

        public IEnumerable<IDirectoryInfo> GetDirectories(string path)
        {
            return new DirectoryInfo(path).GetDirectories().Select(d => new DirectoryInfoAdapter(d));
        }

        public IEnumerable<IFileInfo> GetFiles(string path)
        {
            return new DirectoryInfo(path).GetFiles().Select(f => new FileInfoAdapter(f));
        }
    }
}
