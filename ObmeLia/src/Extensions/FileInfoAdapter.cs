/*
 * Exposes a FileInfo's Name, FullName and LinkTarget through IFileInfo; LinkTarget is null when
 * the file is not a link.
 */
namespace ObmeLia.Extensions;

using System.IO;

public class FileInfoAdapter : IFileInfo
{
    private readonly FileInfo fileInfo;

    public FileInfoAdapter(FileInfo fileInfo)
    {
        this.fileInfo = fileInfo;
    }

    public string Name
    {
        get { return fileInfo.Name; }
    }

    public string FullName
    {
        get { return fileInfo.FullName; }
    }

    public string LinkTarget
    {
        get { return fileInfo.LinkTarget; }
    }
}
