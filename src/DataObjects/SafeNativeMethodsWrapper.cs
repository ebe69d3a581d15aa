using Torritix.TrustedDevice.PathIntegrity.Interfaces;
using Microsoft.Win32.SafeHandles;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;


namespace Torritix.TrustedDevice.PathIntegrity.DataObjects
{
    /// <summary>
    /// This object is a wrapper to add win32 native functions
    /// as class function
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class SafeNativeMethodsWrapper : ISafeNativeMethodsWrapper
    {
        /// <summary>
        /// Token access right to enable or disable privileges
        /// </summary>
        private const uint TokenAdjustPrivileges = 0x0020;

        /// <summary>
        /// Token access right to query the token
        /// </summary>
        private const uint TokenQuery = 0x0008;

        /// <summary>
        /// Privilege attribute enabled
        /// </summary>
        private const uint SePrivilegeEnabled = 0x00000002;

        /// <summary>
        /// Not all privileges were assigned to the token
        /// </summary>
        private const int ErrorNotAllAssigned = 1300;

        /// <summary>
        /// Name of the restore privilege
        /// </summary>
        private const string SeRestorePrivilege = "SeRestorePrivilege";

        /// <summary>
        /// Reparse data as returned by FSCTL_GET_REPARSE_POINT, in the junction layout; for a
        /// symbolic link PathBuffer starts with its four bytes of flags
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ReparseDataBuffer
        {
            /// <summary>
            /// Reparse tag
            /// </summary>
            public uint ReparseTag;

            /// <summary>
            /// Size of the reparse data after the header
            /// </summary>
            public ushort ReparseDataLength;

            /// <summary>
            /// Reserved
            /// </summary>
            public ushort Reserved;

            /// <summary>
            /// Byte offset of the substitute name in PathBuffer
            /// </summary>
            public ushort SubstituteNameOffset;

            /// <summary>
            /// Byte length of the substitute name
            /// </summary>
            public ushort SubstituteNameLength;

            /// <summary>
            /// Byte offset of the print name in PathBuffer
            /// </summary>
            public ushort PrintNameOffset;

            /// <summary>
            /// Byte length of the print name
            /// </summary>
            public ushort PrintNameLength;

            /// <summary>
            /// Substitute and print names, Unicode, after a symbolic link's flags
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 0x3FF0)]
            public byte[] PathBuffer;
        }

        /// <summary>
        /// Token privileges holding a single privilege
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TokenPrivileges
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        /// <summary>
        /// CreateFile Wrapper
        /// </summary>
        /// <returns>handle of the opened path</returns>
        public SafeFileHandle CreateFileWrapper(
            string lpFileName,
            uint dwDesiredAccess,
            FileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            FileMode dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile)
        {
            return CreateFileW(
                lpFileName,
                dwDesiredAccess,
                dwShareMode,
                lpSecurityAttributes,
                dwCreationDisposition,
                dwFlagsAndAttributes,
                hTemplateFile);
        }

        /// <summary>
        /// DeviceIoControl Wrapper, hands back the last win32 error in <paramref name="lpErrorCode"/>
        /// </summary>
        /// <returns>true on success</returns>
        public bool DeviceIoControlWrapper(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            IntPtr inBuffer,
            uint nInBufferSize,
            IntPtr outBuffer,
            uint nOutBufferSize,
            out uint pBytesReturned,
            IntPtr lpOverlapped,
            out int lpErrorCode)
        {
            bool retVal = DeviceIoControl(
                hDevice,
                dwIoControlCode,
                inBuffer,
                nInBufferSize,
                outBuffer,
                nOutBufferSize,
                out pBytesReturned,
                lpOverlapped);
            lpErrorCode = Marshal.GetLastWin32Error();
            return retVal;
        }

        /// <summary>
        /// Enables SeRestorePrivilege on the process token
        /// </summary>
        /// <returns>true only when the privilege is really enabled</returns>
        public bool EnableRestorePrivilege()
        {
            if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out IntPtr token))
            {
                return false;
            }

            try
            {
                TokenPrivileges privileges = new TokenPrivileges
                {
                    PrivilegeCount = 1,
                    Attributes = SePrivilegeEnabled
                };
                if (!LookupPrivilegeValueW(null, SeRestorePrivilege, out privileges.Luid))
                {
                    return false;
                }

                // AdjustTokenPrivileges succeeds even when the privilege is not held, the last
                // error then tells that it was not assigned.
                return AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero) &&
                       Marshal.GetLastWin32Error() != ErrorNotAllAssigned;
            }
            finally
            {
                CloseHandle(token);
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(
            string lpFileName,
            uint dwDesiredAccess,
            FileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            FileMode dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            IntPtr inBuffer,
            uint nInBufferSize,
            IntPtr outBuffer,
            uint nOutBufferSize,
            out uint pBytesReturned,
            IntPtr lpOverlapped);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValueW(string lpSystemName, string lpName, out long lpLuid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(
            IntPtr tokenHandle,
            bool disableAllPrivileges,
            ref TokenPrivileges newState,
            uint bufferLength,
            IntPtr previousState,
            IntPtr returnLength);
    }
}
