using System;

namespace ObmeLia.Utilities
{
    /// <summary>
    /// The Marshal calls MarshalWrapper exposes, so they can be replaced in tests.
    /// </summary>
    public interface IMarshalWrapper
    {
        int GetLastWin32Error();

        /// <summary>
        /// Interprets the string using the platform's default character width.
        /// </summary>
        string PtrToStringAuto(IntPtr ptr);
    }
}
