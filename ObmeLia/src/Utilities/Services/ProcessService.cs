#nullable enable
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;
using ObmeLia.Extensions;
using ObmeLia.Health.Linux.Utilities;
using ObmeLia.Tcp;

namespace ObmeLia.Utilities.Services
{
    /// <summary>
    /// Runs programs directly, without a shell, and finds processes through /proc.
    /// </summary>
    public class ProcessService : IProcessService
    {
        public string GetAssemblyName()
        {
            return Assembly.GetEntryAssembly()?.GetName().Name ?? "";
        }

        public string GetExecutableDirectory()
        {
            return Path.GetDirectoryName(GetExecutablePath()) ?? "";
        }

        public string GetExecutableFileName()
        {
            return Path.GetFileName(GetExecutablePath());
        }

        public string GetExecutablePath()
        {
            return Environment.ProcessPath ?? "";
        }

        /// <summary>
        /// True only when running as root.
        /// </summary>
        public bool IsAdministrator()
        {
            return Environment.IsPrivilegedProcess;
        }

        public bool IsRunning(string processName)
        {
            return Process.GetProcessesByName(processName).Length > 0;
        }

        /// <summary>
        /// Linux has no control panel.
        /// </summary>
        public void StartProcessViaControlPanel(string controlPanelProcess)
        {
            throw new PlatformNotSupportedException("There is no control panel on Linux");
        }

        /// <summary>
        /// Opens the uri with the desktop's default handler (xdg-open).
        /// </summary>
        public void StartUriProcess(string uri)
        {
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })?.Dispose();
        }

        public string GetProcessNameFromPid(int pid)
        {
            return Process.GetProcessById(pid).ProcessName;
        }

        /// <summary>
        /// The systemd unit the process belongs to, as ps reports it.
        /// </summary>
        public string GetServiceNameFromPid(int pid)
        {
            return RunCommandGetOutput("ps", $"-o unit= -p {pid}", true).Trim();
        }

        /// <summary>
        /// Only executables that carry version resources (.NET assemblies) have one; others give "".
        /// </summary>
        public string GetFileVersionFromProcess(IProcess process)
        {
            return FileVersionInfo.GetVersionInfo(GetFilePathFromProcess(process)).FileVersion ?? "";
        }

        public void RunCommandWithAdminElevation(string command, string arguments = "")
        {
            RunCommandGetOutput("sudo", $"{command} {arguments}");
        }

        /// <summary>
        /// A program that cannot be started throws Win32Exception whatever throwOnError says; with
        /// throwOnError a non-zero exit code throws InvalidOperationException.
        /// </summary>
        public string RunCommandGetOutput(string command, string arguments = "", bool throwOnError = false)
        {
            var output = ProcessUtilities.RunCommandGetOutput(command, arguments, out int exitCode);
            if (throwOnError && exitCode != 0)
            {
                throw new InvalidOperationException($"{command} exited with code {exitCode}");
            }
            return output;
        }

        public int RunCommandGetExitCode(string command, string arguments = "")
        {
            return ProcessUtilities.RunCommandGetExitCode(command, arguments);
        }

        public void OpenWebpageUsingUrl(string url)
        {
            StartUriProcess(url);
        }

        /// <summary>
        /// The pid of the process listening on the port, as text, or "" when none is found. Only
        /// IPv4 sockets are seen, as TcpTable reads /proc/net/tcp.
        /// </summary>
        public string GetProcessUsingPort(int portNumber)
        {
            var entry = new TcpTable().Entries.FirstOrDefault(e => e.State == TcpState.Listen
                                                                    && e.LocalEndpoint.Port == portNumber);
            if (entry == null)
            {
                return "";
            }
            return GetProcessIdFromSocketInode(entry.Inode)?.ToString() ?? "";
        }

        /// <summary>
        /// The path of the process's executable, or "" when it cannot be read.
        /// </summary>
        public string GetFilePathFromProcess(IProcess process)
        {
            return process.GetMainModuleFileName() ?? "";
        }

        public string GetFilePathFromProcessId(int processId)
        {
            return Process.GetProcessById(processId).GetMainModuleFileName() ?? "";
        }

        /// <exception cref="ArgumentException"> No process with this id is running </exception>
        public IProcess GetProcessById(int processId)
        {
            return new ProcessAdapter(Process.GetProcessById(processId));
        }

        /// <summary>
        /// Looks through every process's open file descriptors (/proc/[pid]/fd) for the link
        /// "socket:[inode]". Processes whose descriptors cannot be read, because they belong to
        /// another user or have exited, are skipped.
        /// </summary>
        public int? GetProcessIdFromSocketInode(ulong inode, IFilesystemService? filesystemService = null)
        {
            filesystemService ??= new FilesystemService();
            var socketLink = $"socket:[{inode}]";

            foreach (var processDirectory in filesystemService.GetDirectories("/proc"))
            {
                if (!int.TryParse(processDirectory.Name, out int pid))
                {
                    continue;
                }

                try
                {
                    if (filesystemService.GetFiles($"{processDirectory.FullName}/fd").Any(fd => fd.LinkTarget == socketLink))
                    {
                        return pid;
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    continue;
                }
            }
            return null;
        }
    }
}
