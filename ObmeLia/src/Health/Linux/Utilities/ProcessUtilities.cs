/*
 * Runs an external program with a hidden window and redirected standard output and waits for it;
 * one method returns the output text, optionally with the exit code, and the other returns only
 * the exit code.
 */
using System.Diagnostics;

namespace ObmeLia.Health.Linux.Utilities
{
    public class ProcessUtilities
    {
        public static string RunCommandGetOutput(string command, string arguments)
        {
            return RunCommandGetOutput(command, arguments, out _);
        }

        /// <summary>
        /// As above, and also gives the exit code of the process.
        /// </summary>
        public static string RunCommandGetOutput(string command, string arguments, out int exitCode)
        {
            // Errors from Process.Start, such as a missing program, reach the caller.
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = command,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                process.Start();
                // Reads all output before waiting, because waiting first can hang once the child
                // fills the pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;

                if (output == null)
                    output = "";

                return output;
            }
        }

        /// <summary>
        /// Output is drained and thrown away, so the child cannot block on a full pipe.
        /// </summary>
        public static int RunCommandGetExitCode(string command, string arguments)
        {
            using (Process process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = command,
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                process.Start();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
