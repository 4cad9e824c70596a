/*
 * Each method passes its arguments unchanged to the matching static member of Win32ImportWrapper
 * and returns that result. Out and ref parameters carry back whatever the native call writes. The
 * class holds no state, and its only logic is in two catalog calls that fill in a struct size.
 * Native memory and handles obtained through these methods are given back through the matching
 * release method of this same class, such as LocalFree, NetApiBufferFree, CloseHandle or the
 * CryptCATAdminRelease pair.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace ObmeLia.Utilities
{
    /// <summary>
    /// Instance wrapper over the native imports so callers can substitute them in tests.
    /// </summary>
    public class Win32Wrapper : IWin32Wrapper
    {
        /// <summary>
        /// In the Win32 API, sidLen and domainNameLen are in/out sizes. A call with buffers that
        /// are too small fails and reports the sizes needed, so callers usually call twice.
        /// </summary>
        public bool LookupAccountName(
            string systemName,
            string accountName,
            byte[] sid,
            ref int sidLen,
            StringBuilder domainName,
            ref int domainNameLen,
            out SidNameUse peUse)
        {
            return Win32ImportWrapper.LookupAccountName(
                systemName,
                accountName,
                sid,
                ref sidLen,
                domainName,
                ref domainNameLen,
                out peUse);
        }

        public bool ConvertSidToStringSid([MarshalAs(UnmanagedType.LPArray)] byte[] pSID, out IntPtr ptrSid)
        {
            // The Win32 API allocates the string behind ptrSid, so the caller frees it with
            // LocalFree once it has read it.
            return Win32ImportWrapper.ConvertSidToStringSid(pSID, out ptrSid);
        }

        public IntPtr LocalFree(IntPtr hMem)
        {
            return Win32ImportWrapper.LocalFree(hMem);
        }

        public bool CryptQueryObject(
            int dwObjectType,
            IntPtr pvObject,
            int dwExpectedContentTypeFlags,
            int dwExpectedFormatTypeFlags,
            int dwFlags,
            out int pdwMsgAndCertEncodingType,
            out int pdwContentType,
            out int pdwFormatType,
            ref IntPtr phCertStore,
            ref IntPtr phMsg,
            ref IntPtr ppvContext)
        {
            return Win32ImportWrapper.CryptQueryObject(
                dwObjectType,
                pvObject,
                dwExpectedContentTypeFlags,
                dwExpectedFormatTypeFlags,
                dwFlags,
                out pdwMsgAndCertEncodingType,
                out pdwContentType,
                out pdwFormatType,
                ref phCertStore,
                ref phMsg,
                ref ppvContext);
        }

        public bool CryptMsgGetParam(IntPtr hCryptMsg, int dwParamType, int dwIndex, [In, Out] byte[] vData, ref int pcbData)
        {
            return Win32ImportWrapper.CryptMsgGetParam(hCryptMsg, dwParamType, dwIndex, vData, ref pcbData);
        }

        /// <summary>
        /// A return of 0 means success; BufPtr then points at an API-allocated buffer that must be
        /// freed with NetApiBufferFree.
        /// </summary>
        public uint NetUserModalsGet(string server, int level, out IntPtr BufPtr)
        {
            return Win32ImportWrapper.NetUserModalsGet(server, level, out BufPtr);
        }

        public int NetApiBufferFree(IntPtr Buffer)
        {
            return Win32ImportWrapper.NetApiBufferFree(Buffer);
        }

        /// <summary>
        /// Both this call and SetSearchPathMode change how DLLs are found for the whole process,
        /// not just for the caller.
        /// </summary>
        public bool SetDllDirectory(string lpPathName)
        {
            return Win32ImportWrapper.SetDllDirectory(lpPathName);
        }

        public bool SetSearchPathMode(uint flags)
        {
            return Win32ImportWrapper.SetSearchPathMode(flags);
        }

        public bool GetNamedPipeClientProcessId(IntPtr Pipe, out long ClientProcessId)
        {
            return Win32ImportWrapper.GetNamedPipeClientProcessId(Pipe, out ClientProcessId);
        }

        public bool GetNamedPipeServerProcessId(IntPtr Pipe, out long ServerProcessId)
        {
            return Win32ImportWrapper.GetNamedPipeServerProcessId(Pipe, out ServerProcessId);
        }

        public bool OpenProcessToken(IntPtr processHandle, TokenAccessLevels desiredAccess, out IntPtr tokenHandle)
        {
            // The token handle returned here stays open until it is passed to CloseHandle.
            return Win32ImportWrapper.OpenProcessToken(processHandle, desiredAccess, out tokenHandle);
        }

        public bool CloseHandle(IntPtr hObject)
        {
            return Win32ImportWrapper.CloseHandle(hObject);
        }

        public bool GetIsHypervisorPresent()
        {
            return Win32ImportWrapper.GetIsHypervisorPresent();
        }

        /// <summary>
        /// The handle written to phCatAdmin is used by the hash, enum and catalog-info calls below.
        /// It is released with CryptCATAdminReleaseContext after every catalog context taken from
        /// it has been released.
        /// </summary>
        public bool CryptCATAdminAcquireContext2(ref IntPtr phCatAdmin, IntPtr pgSubsystem, string pwszHashAlgorithm,
            ref CERT_STRONG_SIGN_PARA pStrongHashPolicy, uint dwFlags)
        {
            // Fills in the struct size if the caller left it at 0; a nonzero size is passed
            // through unchanged.
            if (pStrongHashPolicy.cbSize == 0)
            {
                // Marshal.SizeOf gives the unmanaged layout size, which is what the native size
                // field expects and can differ from the managed size.
                pStrongHashPolicy.cbSize = (uint)Marshal.SizeOf(pStrongHashPolicy);
            }
            return Win32ImportWrapper.CryptCATAdminAcquireContext2(ref phCatAdmin, pgSubsystem, pwszHashAlgorithm, ref pStrongHashPolicy, dwFlags);
        }

        public bool CryptCATAdminCalcHashFromFileHandle2(IntPtr hCatAdmin, IntPtr hFile, ref uint pcbHash, IntPtr pbHash, uint dwFlags)
        {
            // As in the Win32 API, pcbHash is in/out, so a first call can ask for the hash size
            // before the pbHash buffer is allocated.
            return Win32ImportWrapper.CryptCATAdminCalcHashFromFileHandle2(hCatAdmin, hFile, ref pcbHash, pbHash, dwFlags);
        }

        public IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, IntPtr pbHash, uint cbHash, uint dwFlags, ref IntPtr phPrevCatInfo)
        {
            // Returns IntPtr.Zero when no further catalog holds the hash. A nonzero context is
            // later released with CryptCATAdminReleaseCatalogContext.
            return Win32ImportWrapper.CryptCATAdminEnumCatalogFromHash(hCatAdmin, pbHash, cbHash, dwFlags, ref phPrevCatInfo);
        }

        public bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint dwFlags)
        {
            return Win32ImportWrapper.CryptCATAdminReleaseCatalogContext(hCatAdmin, hCatInfo, dwFlags);
        }

        public bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags)
        {
            return Win32ImportWrapper.CryptCATAdminReleaseContext(hCatAdmin, dwFlags);
        }

        public bool CryptCATCatalogInfoFromContext(IntPtr hCatInfo, ref CATALOG_INFO pCatInfo, uint dwFlags)
        {
            // Same rule: cbStruct is set to the marshalled size only when it is 0.
            if (pCatInfo.cbStruct == 0)
            {
                pCatInfo.cbStruct = (uint)Marshal.SizeOf(pCatInfo);
            }
            return Win32ImportWrapper.CryptCATCatalogInfoFromContext(hCatInfo, ref pCatInfo, dwFlags);
        }

        public int RtlGetVersion(ref OSVERSIONINFOEXW versionInfo)
        {
            // Returns an NTSTATUS where 0 means success. Unlike the catalog calls above, this
            // method does not fill in the struct size, so the caller must set it before calling.
            return Win32ImportWrapper.RtlGetVersion(ref versionInfo);
        }
    }
}
