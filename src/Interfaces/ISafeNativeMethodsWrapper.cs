using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace Torritix.TrustedDevice.PathIntegrity.Interfaces
{
    /// <summary>
    /// Win32 functions as class functions
    /// </summary>
    public interface ISafeNativeMethodsWrapper
    {
        /// <summary>
        /// Opens a file or folder, see CreateFileW
        /// </summary>
        /// <param name="lpFileName">path to open</param>
        /// <param name="dwDesiredAccess">requested access</param>
        /// <param name="dwShareMode">share mode</param>
        /// <param name="lpSecurityAttributes">security attributes</param>
        /// <param name="dwCreationDisposition">creation disposition</param>
        /// <param name="dwFlagsAndAttributes">flags and attributes</param>
        /// <param name="hTemplateFile">template file</param>
        /// <returns>handle of the opened path, invalid on failure</returns>
        SafeFileHandle CreateFileWrapper(
            string lpFileName,
            uint dwDesiredAccess,
            FileShare dwShareMode,
            IntPtr lpSecurityAttributes,
            FileMode dwCreationDisposition,
            uint dwFlagsAndAttributes,
            IntPtr hTemplateFile);

        /// <summary>
        /// Sends a control code to a device, see DeviceIoControl
        /// </summary>
        /// <param name="hDevice">handle of the opened path</param>
        /// <param name="dwIoControlCode">control code</param>
        /// <param name="inBuffer">input buffer</param>
        /// <param name="nInBufferSize">input buffer size</param>
        /// <param name="outBuffer">output buffer</param>
        /// <param name="nOutBufferSize">output buffer size</param>
        /// <param name="pBytesReturned">bytes written to the output buffer</param>
        /// <param name="lpOverlapped">overlapped structure</param>
        /// <param name="lpErrorCode">last win32 error of the call</param>
        /// <returns>true on success</returns>
        bool DeviceIoControlWrapper(
            SafeFileHandle hDevice,
            uint dwIoControlCode,
            IntPtr inBuffer,
            uint nInBufferSize,
            IntPtr outBuffer,
            uint nOutBufferSize,
            out uint pBytesReturned,
            IntPtr lpOverlapped,
            out int lpErrorCode);

        /// <summary>
        /// Enables the restore privilege for the current process
        /// </summary>
        /// <returns>true when the privilege is enabled</returns>
        bool EnableRestorePrivilege();
    }
}
