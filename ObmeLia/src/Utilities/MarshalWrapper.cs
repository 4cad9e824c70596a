/*
 * Exposes the static Marshal calls as instance methods of IMarshalWrapper, each forwarding its
 * argument and result unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace ObmeLia.Utilities
{
    public class MarshalWrapper : IMarshalWrapper
    {
        public int GetLastWin32Error()
        {
            return Marshal.GetLastWin32Error();
        }

        public string PtrToStringAuto(IntPtr ptr)
        {
            return Marshal.PtrToStringAuto(ptr);
        }
    }
}
