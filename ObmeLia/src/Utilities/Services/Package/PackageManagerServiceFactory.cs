namespace ObmeLia.Utilities.Services.Package
{
    /// <summary>
    /// A factory to create new instances of <see cref="IPackageManagerService"/> appropriate for the running platform
    /// </summary>
    public static class PackageManagerServiceFactory
    {
        /// <summary>
        /// Returns a new <see cref="IPackageManagerService"/> appropriate for the running platform
        /// </summary>
        /// <param name="platformService">An optional instance of <see cref="PlatformService"/> that should be used to determine the running platform</param>
        /// <returns></returns>
        public static IPackageManagerService? Create(IPlatformService? platformService = null)
        {
            // create an instance of PlatformService if one hasn't been provided
            platformService ??= new PlatformService();

            // The distro names are matched exactly and are case-sensitive. Any other distro gets
            // null, so callers must handle that.
            switch (platformService.DistroName)
            {
                case "ubuntu":
                case "debian":
                case "linuxmint":
                    return new AptPackageManagerService();
                case "centos":
                case "fedora":
                case "rhel":
                    return new RpmPackageManagerService();

            }

            return null;
        }
    }
}
