/*
 * Declares reading a package from a package file and its version.
 */
#nullable enable
namespace ObmeLia.Utilities.Services.Package
{
    public interface IPackageManagerService
    {
        string GetPackageFromPackageFile(string packageFilePath);
        string GetVersionFromPackage(string package);
    }
}
