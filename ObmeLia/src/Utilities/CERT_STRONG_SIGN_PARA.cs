using System;
using System.Runtime.InteropServices;

namespace ObmeLia.Utilities
{
    /// <summary>
    /// CERT_STRONG_SIGN_PARA (wincrypt.h). The union of pvInfo, pSerializedInfo and pszOID holds
    /// pointers only, so one IntPtr stands for it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CERT_STRONG_SIGN_PARA
    {
        public uint cbSize;
        public uint dwInfoChoice;
        public IntPtr pvInfo;
    }
}
