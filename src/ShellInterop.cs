/*
 * Declares the shell32 calls that query and empty the recycle bin, plus the struct the query
 * fills. Strings are passed as UTF-16, and each call returns an HRESULT status.
 */
using System;
using System.Runtime.InteropServices;

namespace GarbageCleaner
{
    /// <summary>SHQUERYRBINFO: cbSize must hold the struct's size before the call.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ShellRecycleBinInfo
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    public static class ShellInterop
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHQueryRecycleBin(string pszRootPath, ref ShellRecycleBinInfo pSHQueryRBInfo);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);
    }
}
