/*
 * Exposes a DirectoryInfo's Name and FullName through IDirectoryInfo, forwarding each read to the
 * wrapped instance.
 */
namespace ObmeLia.Extensions;

using System.IO;

public class DirectoryInfoAdapter : IDirectoryInfo
{
    private DirectoryInfo directoryInfo;

    public DirectoryInfoAdapter(DirectoryInfo directoryInfo)
    {
        this.directoryInfo = directoryInfo;
    }

    public string Name
    {
        get { return directoryInfo.Name; }
    }

    public string FullName
    {
        get { return directoryInfo.FullName; }
    }
}
