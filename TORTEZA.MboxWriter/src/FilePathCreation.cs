using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TORTEZA.MboxWriter
{
    /// <summary>
    /// kernel32 CreateFile, the fallback for paths that FileStream cannot open. It works on
    /// Windows only; elsewhere the call throws and the caller logs it.
    /// </summary>
    internal static class FilePathCreation
    {
        [Flags]
        internal enum EFileAccess : uint
        {
            GenericWrite = 0x40000000
        }

        [Flags]
        internal enum EFileShare : uint
        {
            None = 0
        }

        internal enum ECreationDisposition : uint
        {
            CreateAlways = 2
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern SafeFileHandle CreateFile(string lpFileName, EFileAccess dwDesiredAccess, EFileShare dwShareMode,
            IntPtr lpSecurityAttributes, ECreationDisposition dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
    }
}
