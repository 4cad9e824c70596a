namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Reads SMBIOS values through dmidecode, which needs root.
    /// </summary>
    public class DmiDecodeService : IDmiDecodeService
    {
        private readonly IProcessService processService;

        public DmiDecodeService(IProcessService processService)
        {
            this.processService = processService;
        }

        /// <summary>
        /// Runs dmidecode on every read; a failing dmidecode throws, so callers see why the value
        /// is missing.
        /// </summary>
        public string SystemUuid => processService.RunCommandGetOutput("dmidecode", "-s system-uuid", true).Trim();
    }
}
