using System.Runtime.InteropServices;

namespace ObmeLia.Utilities
{
    /// <summary>
    /// CATALOG_INFO (mscat.h): the size of the struct and the catalog file's path
    /// (WCHAR[MAX_PATH]).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CATALOG_INFO
    {
        public uint cbStruct;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string wszCatalogFile;
    }
}
