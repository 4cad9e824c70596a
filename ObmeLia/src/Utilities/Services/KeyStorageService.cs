using ObmeLia.Exceptions;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Stores key files as flat names under one root directory; names may not contain path
    /// separators or "..".
    /// </summary>
    public class KeyStorageService : IKeyStorageService
    {
        private IFilesystemService filesystemService;

        /// <summary> The root path for all keys stored. All keys should eventually resolve themselves to only paths within this root path </summary>
        private string rootPath;

        /// <summary> Unsupported substrings that should not be contained in any path for a key</summary>
        private readonly List<string> _unsupportedSubstrings;

        public KeyStorageService(string rootPath, IFilesystemService filesystemService)
        {
            this.rootPath = rootPath;
            this.filesystemService = filesystemService;
            // Rejecting separators and ".." keeps a name to a single file within the root, so
            // "a/../b" or "sub\key" are refused before any path is built.
            _unsupportedSubstrings = new List<string>()
            {
                "..", @"\", "/"
            };
        }

        public void StoreKey(string name, byte[] bytes)
        {
            AssertNameValid(name);
            // Only storing creates the root directory, with owner-only read, write and execute;
            // retrieval against a missing root surfaces as an IO exception.
            DirectoryInfo keyDirectory = GetOrCreateKeyDirectoryIfNeeded();
            // StoreKey combines with the directory's resolved full name while the read paths use
            // rootPath as given, so both must resolve to the same prefix for the root check to
            // pass.
            string fullPath = GetFullPathAndEnsureInRootPath(keyDirectory.FullName, name);
            // Key files are written readable and writable by the owner only.
            filesystemService.WriteAllBytes(fullPath, bytes, UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }

        public byte[] RetrieveKey(string name)
        {
            AssertNameValid(name);
            string fullPath = GetFullPathAndEnsureInRootPath(this.rootPath, name);
            return filesystemService.ReadAllBytes(fullPath);
        }

        public byte[]? TryRetrieveKey(string? name)
        {
            if (!ValidateName(name))
            {
                return null;
            }

            try
            {
                // A path outside the root throws InvalidPathException, which is turned into null
                // here like an IO failure.
                string fullPath = GetFullPathAndEnsureInRootPath(this.rootPath, name);
                return filesystemService.ReadAllBytes(fullPath);
            }
            catch (Exception e) when (e is IOException || e is InvalidPathException)
            {
                // Don't catch application exceptions or other exceptions
                return null;
            }
        }

        /// <summary>
        /// Invalid names are skipped silently rather than throwing, and names with no existing file
        /// are ignored, so deleting twice is harmless.
        /// </summary>
        public void DeleteKeys(IEnumerable<string> names)
        {
            // Parse names for paths within the root path and delete the files if they exist
            IEnumerable<string> fileNames = names.Where(n => ValidateName(n))
                .Select(name => GetFullPathAndEnsureInRootPath(this.rootPath, name))
                .Where(x => filesystemService.FileExists(x));
            foreach (string filePath in fileNames)
            {
                filesystemService.DeleteFile(filePath);
            }
        }

        private void AssertNameValid(string? name)
        {
            if (!ValidateName(name))
            {
                throw new ArgumentException("name contains unsupported substrings", nameof(name));
            }
        }

        /// Validates a name, returning true if the name is valid and false otherwise
        /// Name is invalid when it:
        /// - is null, whitespace, or empty
        /// - contains an unsupported substring (e.g. a path manipulator)
        private bool ValidateName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            if (_unsupportedSubstrings.Any(s => name.Contains(s)))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Get the full path from the provided path segments, ensuring that the resulting full path is within the root path
        /// </summary>
        /// <exception cref="InvalidPathException">Thrown when the resulting path is outside of the root path</exception>
        private string GetFullPathAndEnsureInRootPath(params string[] pathSegments)
        {
            string fullPath = Path.GetFullPath(Path.Combine(pathSegments));
            // A plain prefix check: a root of "/data/keys" would also accept "/data/keysX/...";
            // name validation is what keeps names from reaching such paths.
            if (!(fullPath.StartsWith(this.rootPath)))
            {
                throw new InvalidPathException();
            }

            return fullPath;
        }

        /// <exception cref="DirectoryNotFoundException"> This exception is thrown if the rootPath is not valid </exception>
        /// <exception cref="IOException"> An IO error occurred while creating the directory </exception>
        /// <exception cref="UnauthorizedAccessException"> The current environment doesn't have the requisite permissions to create the directory </exception>
        private DirectoryInfo GetOrCreateKeyDirectoryIfNeeded()
        {
            UnixFileMode permissions = UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead;
            return filesystemService.CreateDirectory(this.rootPath, permissions);
        }
    }
}
