using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace ObmeLia.Utilities
{
    /// <summary>
    /// The native calls Win32Wrapper forwards to Win32ImportWrapper, so callers can substitute them
    /// in tests.
    /// </summary>
    public interface IWin32Wrapper
    {
        bool LookupAccountName(
            string systemName,
            string accountName,
            byte[] sid,
            ref int sidLen,
            StringBuilder domainName,
            ref int domainNameLen,
            out SidNameUse peUse);

        bool ConvertSidToStringSid([MarshalAs(UnmanagedType.LPArray)] byte[] pSID, out IntPtr ptrSid);

        IntPtr LocalFree(IntPtr hMem);

        bool CryptQueryObject(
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
            ref IntPtr ppvContext);

        bool CryptMsgGetParam(IntPtr hCryptMsg, int dwParamType, int dwIndex, [In, Out] byte[] vData, ref int pcbData);

        uint NetUserModalsGet(string server, int level, out IntPtr BufPtr);

        int NetApiBufferFree(IntPtr Buffer);

        bool SetDllDirectory(string lpPathName);

        bool SetSearchPathMode(uint flags);

        bool GetNamedPipeClientProcessId(IntPtr Pipe, out long ClientProcessId);

        bool GetNamedPipeServerProcessId(IntPtr Pipe, out long ServerProcessId);

        bool OpenProcessToken(IntPtr processHandle, TokenAccessLevels desiredAccess, out IntPtr tokenHandle);

        bool CloseHandle(IntPtr hObject);

        bool GetIsHypervisorPresent();

        /// <summary>
        /// A cbSize of 0 is filled in with the struct's marshalled size; any other value is passed
        /// through unchanged.
        /// </summary>
        bool CryptCATAdminAcquireContext2(ref IntPtr phCatAdmin, IntPtr pgSubsystem, string pwszHashAlgorithm,
            ref CERT_STRONG_SIGN_PARA pStrongHashPolicy, uint dwFlags);

        bool CryptCATAdminCalcHashFromFileHandle2(IntPtr hCatAdmin, IntPtr hFile, ref uint pcbHash, IntPtr pbHash, uint dwFlags);

        IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, IntPtr pbHash, uint cbHash, uint dwFlags, ref IntPtr phPrevCatInfo);

        bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint dwFlags);

        bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);

        /// <summary>
        /// A cbStruct of 0 is filled in with the struct's marshalled size; any other value is
        /// passed through unchanged.
        /// </summary>
        bool CryptCATCatalogInfoFromContext(IntPtr hCatInfo, ref CATALOG_INFO pCatInfo, uint dwFlags);

        int RtlGetVersion(ref OSVERSIONINFOEXW versionInfo);
    }
}
