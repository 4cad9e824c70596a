namespace ObmeLia.Extensions;

/// <summary>
/// A file entry, as FileInfoAdapter wraps it; LinkTarget is null when the file is not a link.
/// </summary>
public interface IFileInfo
{
    string Name { get; }
    string FullName { get; }
    string LinkTarget { get; }
}
