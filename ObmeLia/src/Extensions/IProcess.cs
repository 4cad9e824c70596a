namespace ObmeLia.Extensions;

using System;

/// <summary>
/// A running process, as ProcessAdapter wraps it, so lookups can be replaced in tests.
/// </summary>
public interface IProcess
{
    string ProcessName { get; }
    int Id { get; }
    IntPtr Handle { get; }
    string ProcessOwner { get; }
#nullable enable
    string? GetMainModuleFileName();
#nullable disable
}
