namespace ObmeLia.Extensions;

/// <summary>
/// A directory entry, as DirectoryInfoAdapter wraps it.
/// </summary>
public interface IDirectoryInfo
{
    string Name { get; }
    string FullName { get; }
}
