/*
 * Names the deployment tracks as strings; Current always reports the release track.
 */
namespace ObmeLia.Configuration
{
    public static class DeploymentTrack
    {
        public const string Debug   = "debug";
        public const string Beta    = "beta";
        public const string Alpha   = "alpha";
        public const string Release = "release";

        public static string Current()
        {
            return Release;
        }
    }
}
