using Common.Logging;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObmeLia.Utilities.Services.Package
{
    /// <summary>
    /// An <see cref="IPackageManagerService"/> implementation for a system that uses Advanced Packaging Tool (APT)
    /// </summary>
    public class AptPackageManagerService : IPackageManagerService
    {
        private static readonly ILog logger = LogManager.GetLogger<AptPackageManagerService>();

        private readonly IProcessService processService;

        /// <summary>
        /// Constructor (with optional injectable services)
        /// </summary>
        /// <param name="processService">A process service instance capable of running shell commands</param>
        public AptPackageManagerService(IProcessService? processService = null)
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
                // dpkg -S prints "package: path"; the regex takes the package name that comes
                // before the first colon.
                var commandOutput = processService.RunCommandGetOutput("dpkg", $"-S \"{packageFilePath}\"", true).Trim();
                
                // Debian package names start with an alphanumeric character and can include +, -
                // and . after it.
                var pattern = @"^([a-zA-Z0-9][a-zA-Z0-9+-.]+):";
                var match = Regex.Match(commandOutput, pattern);
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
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
                // The "Version: " prefix has 9 characters, and Substring(9) removes it.
                var commandOutput = processService.RunCommandGetOutput("dpkg", $"-s {package}", true);
                var versionString = commandOutput.Split('\n').FirstOrDefault(l => l.StartsWith("Version: "))?.Substring(9).Trim();

                // An installed package with no Version line gives an empty string rather than
                // null.
                if (string.IsNullOrEmpty(versionString))
                {
                    return "";
                }

                // An epoch such as "1:" is skipped and only the leading numeric part is kept, so
                // "1:2.3" gives "2.3" and "2.34-1ubuntu1" gives "2.34".
                var pattern = @"^(?:\d+:)?(\d+(\.\d+)*)";

                var match = Regex.Match(versionString, pattern);
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }

                return versionString;
            }
            catch (InvalidOperationException e)
            {
                logger.Error($"Error obtaining version information for package {package}", e);
                return null;
            }
        }
    }
}
