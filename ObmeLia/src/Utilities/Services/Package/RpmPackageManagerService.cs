using Common.Logging;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObmeLia.Utilities.Services.Package
{
    /// <summary>
    /// An <see cref="IPackageManagerService"/> implementation for a system that uses Red Hat Package Manager (RPM)
    /// </summary>
    public class RpmPackageManagerService : IPackageManagerService
    {
        private static readonly ILog logger = LogManager.GetLogger<RpmPackageManagerService>();
        
        private readonly IProcessService processService;
        
        /// <summary>
        /// Constructor (with optional injectable services)
        /// </summary>
        /// <param name="processService">A process service instance capable of running shell commands</param>
        public RpmPackageManagerService(IProcessService? processService = null)
        {
            this.processService = processService ?? new ProcessService();
        }

        /// <summary>
        /// Returns the name of the package that provides the specified package file
        /// </summary>
        /// <param name="packageFilePath">The path of the package file to query</param>
        /// <returns>The name of the package that provides <paramref name="packageFilePath"/> or null if no package owns this file</returns>
        public string? GetPackageFromPackageFile(string packageFilePath)
        {
            try
            {
                // All the output is returned trimmed. If more than one package provides the file,
                // the result holds several lines.
                var commandOutput = processService.RunCommandGetOutput("rpm", $"-q --whatprovides \"{packageFilePath}\"", true);
                return commandOutput.Trim();
            }
            catch (InvalidOperationException e)
            {
                // This likely means that the specified file didn't belong to an existing package.
                logger.Debug($"No package found associated with {packageFilePath}", e);
            }

            return null;

        }

        /// <summary>
        /// Returns a string containing the installed version of the specified package
        /// </summary>
        /// <param name="package">The name of the installed package to query</param>
        /// <returns>The installed version of package <paramref name="package"/> or null if package is not installed</returns>
        public string? GetVersionFromPackage(string package)
        {
            try
            {
                var packageInfo = processService.RunCommandGetOutput("rpm", $"-qi \"{package}\"", true)
                    .Split('\n');
                // The capture starts with a digit, so a one-digit version such as "5" matches too.
                var pattern = @"^Version\s*:\s*([0-9][0-9.]*)";
                var versionMatch = packageInfo.Select(line => Regex.Match(line, pattern))
                    .FirstOrDefault(m => m.Success);
                if (versionMatch != null)
                {
                    return versionMatch.Groups[1].Value;
                }
                
            }
            catch (InvalidOperationException e)
            {
                logger.Error($"Error obtaining version information for package {package}", e);
            }

            return null;
        }
    }
}
