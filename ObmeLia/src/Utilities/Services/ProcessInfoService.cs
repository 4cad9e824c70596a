#nullable enable
using Common.Logging;
using ObmeLia.Extensions;
using ObmeLia.Utilities.Services.Package;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Process details for Linux: the version is that of the installed package owning the process's
    /// executable.
    /// </summary>
    public class ProcessInfoService : IProcessInfoService
    {
        private static readonly ILog logger = LogManager.GetLogger<ProcessInfoService>();

        private readonly IPackageManagerService? packageManagerService;

        /// <param name="packageManagerService"> Pass in null to use the running platform's package manager. </param>
        public ProcessInfoService(IPackageManagerService? packageManagerService = null)
        {
            // Stays null on a distro the factory does not know; versions are then null.
            this.packageManagerService = packageManagerService ?? PackageManagerServiceFactory.Create();
        }

        public string GetNameFromProcess(IProcess process)
        {
            return process.ProcessName;
        }

        /// <summary>
        /// Null when the executable is unknown, no package manager is known, or no package owns the
        /// executable.
        /// </summary>
        public string? GetVersionFromProcess(IProcess process)
        {
            var fileName = process.GetMainModuleFileName();
            if (packageManagerService == null || string.IsNullOrEmpty(fileName))
            {
                logger.Debug($"Unable to look up the package of process {process.Id}");
                return null;
            }

            var package = packageManagerService.GetPackageFromPackageFile(fileName);
            if (string.IsNullOrEmpty(package))
            {
                return null;
            }

            return packageManagerService.GetVersionFromPackage(package);
        }

        public bool IsAdministrator(IProcess process)
        {
            return process.ProcessOwner == "root";
        }
    }
}
