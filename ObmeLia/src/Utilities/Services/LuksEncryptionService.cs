#nullable enable
using System;
using System.ComponentModel;
using System.Linq;
using Common.Logging;
using ObmeLia.Configuration;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Reports encryption as enabled when the root filesystem sits on a device-mapper device that
    /// cryptsetup reports as LUKS.
    /// </summary>
    public class LuksEncryptionService : IEncryptionService
    {
        private static readonly ILog logger = LogManager.GetLogger<LuksEncryptionService>();

        private readonly IProcessService processService;

        /// <param name="filesystemService"> Not needed: both answers come from commands. </param>
        public LuksEncryptionService(IProcessService processService, IFilesystemService? filesystemService = null)
        {
            this.processService = processService;
        }

        public bool IsEnabled()
        {
            try
            {
                // --nofsroot drops a btrfs subvolume suffix such as "[/@]" from the source.
                var rootSource = processService.RunCommandGetOutput(Constants.Linux.Encryption.FindMnt, "-n -v -o SOURCE /", true).Trim();
                if (!rootSource.StartsWith(Constants.Linux.Encryption.MapperPath + "/"))
                {
                    logger.Debug($"root filesystem source {rootSource} is not a device-mapper device; not encrypted");
                    return false;
                }

                // cryptsetup status prints a "type:" line such as "  type:    LUKS2" for crypt
                // devices, and none for other device-mapper devices such as LVM volumes.
                var status = processService.RunCommandGetOutput(Constants.Linux.Encryption.CryptSetup, $"status \"{rootSource}\"", true);
                var luks = status.Split('\n')
                    .Select(line => line.Trim())
                    .Any(line => line.StartsWith("type:") && line.Substring("type:".Length).Trim().StartsWith("LUKS"));

                logger.Debug($"root filesystem source {rootSource} is " + (luks ? "" : "not ") + "LUKS encrypted");
                return luks;
            }
            catch (Win32Exception)
            {
                logger.Debug("findmnt or cryptsetup not present. skipping check");
                return false;
            }
            catch (InvalidOperationException ex)
            {
                logger.Error("Got exception when checking LUKS encryption status", ex);
                return false;
            }
        }
    }
}
