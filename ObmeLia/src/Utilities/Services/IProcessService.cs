#nullable enable
using ObmeLia.Extensions;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Process and command helpers. The overloads without an IProcess argument act on the running
    /// executable itself.
    /// </summary>
    public interface IProcessService
    {
        string GetAssemblyName();
        string GetExecutableDirectory();
        string GetExecutableFileName();
        string GetExecutablePath();
        bool IsAdministrator();
        bool IsRunning(string processName);

        void StartProcessViaControlPanel(string controlPanelProcess);
        void StartUriProcess(string uri);
        string GetProcessNameFromPid(int pid);
        string GetServiceNameFromPid(int pid);
        string GetFileVersionFromProcess(IProcess process);
        void RunCommandWithAdminElevation(string command, string arguments = "");
        /// <summary>
        /// Output is returned as text; throwOnError decides whether a failing command raises an
        /// error or just returns its output.
        /// </summary>
        string RunCommandGetOutput(string command, string arguments = "", bool throwOnError = false);
        
        /// <summary>
        /// Runs a command with the given arguments and returns the exit code.
        /// </summary>
        int RunCommandGetExitCode(string command, string arguments = "");
        void OpenWebpageUsingUrl(string url);

        /// <summary>
        /// The result is the listening process's id as text, or "" when no process is found.
        /// </summary>
        string GetProcessUsingPort(int portNumber);
        string GetFilePathFromProcess(IProcess process);
        string GetFilePathFromProcessId(int processId);

        /// <summary>
        /// Get a process object by id
        /// </summary>
        IProcess GetProcessById(int processId);

        /// <summary>
        /// Get the process id associated with an inode in the /proc/net/tcp{6} file
        /// </summary>
        /// <param name="filesystemService"> Pass in null to allow full Filesystem access. Used for testing only. </param>
        int? GetProcessIdFromSocketInode(ulong inode, IFilesystemService? filesystemService = null);
    }
}
