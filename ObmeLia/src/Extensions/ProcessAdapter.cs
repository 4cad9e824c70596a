/*
 * Wraps a Process for IProcess. The owner is looked up once in the constructor, which runs a ps
 * command; the other members read the live process on each access.
 */
namespace ObmeLia.Extensions;

using System;
using System.Diagnostics;

public class ProcessAdapter : IProcess
{
    private Process _process;
    public ProcessAdapter(Process process)
    {
        _process = process;
        this.ProcessOwner = _process.GetOwner();
    }
    public string ProcessName => _process.ProcessName;
    public int Id => _process.Id;
    public IntPtr Handle => _process.Handle;
    public string ProcessOwner { get; }
#nullable enable
    public string? GetMainModuleFileName()
    {
        return _process.GetMainModuleFileName();
    }
#nullable disable
}
