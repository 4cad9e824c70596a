/*
 * Immutable pair of an installation name and a flag saying whether that name must match exactly;
 * both are fixed at construction.
 */
namespace ObmeLia.Configuration
{
    public class BrowserCollectionMapping
    {
        public string InstallationName { get; }
        public bool IsExactNameMatch { get; }

        public BrowserCollectionMapping(string installationName, bool isExactNameMatch)
        {
            InstallationName = installationName;
            IsExactNameMatch = isExactNameMatch;
        }
    }
}
