/*
 * GetOwner runs ps with "user=" so that only the user name prints, with no header line, then trims
 * the output. GetMainModuleFileName returns null when MainModule is absent or reading it throws.
 */
using System.Diagnostics;
using Common.Logging;
using ObmeLia.Utilities.Services;

namespace ObmeLia.Extensions;

public static class LinuxProcessExtensions {
    public static string GetOwner(this Process process) {
        var processService = new ProcessService();
        var owner = processService.RunCommandGetOutput("ps", $"-o user= -p {process.Id}", true);
        return owner.Trim();
    }
#nullable enable
    public static string? GetMainModuleFileName(this Process process) {
        try {
            return process.MainModule?.FileName;
        }
        catch {
            return null;
        }
    }
#nullable disable
}
