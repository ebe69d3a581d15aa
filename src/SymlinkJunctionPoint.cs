using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Torritix.TrustedDevice.PathIntegrity.DataObjects;
using Torritix.TrustedDevice.PathIntegrity.Interfaces;
using Microsoft.Win32.SafeHandles;

namespace Torritix.TrustedDevice.PathIntegrity
{
    public class SymlinkJunctionPoint : ISymlinkJunctionPoint
    {
        /// <summary>
        /// Reparse header size
        /// </summary>
        private const int ReparseHeaderSize = 8;

        /// <summary>
        /// File Get reparse point 
        /// </summary>
        private const int FSCTL_GET_REPARSE_POINT = 0x000900A8;

        /// <summary>
        /// Generic read access right
        /// </summary>
        public const uint GenericRead = 0x80000000;

        /// <summary>
        /// File Flag Mask file backup semantics
        /// </summary>
        public const uint FileFlagBackupSemantics = 0x02000000;

        /// <summary>
        /// File flag open reparse point
        /// </summary>
        public const uint FileFlagOpenReparsePoint = 0x00200000;

        /// <summary>
        /// Junction tag
        /// </summary>
        public const uint IoReparseTagMountPoint = 0xA0000003;

        /// <summary>
        /// Symlink tag
        /// </summary>
        public const uint IoReparseTagSymlink = 0xA000000C;

        /// <summary>
        /// Win32 error of DeviceIoControl for an entry that is not a reparse point
        /// </summary>
        private const int ErrorNotAReparsePoint = 4390;

        private readonly ISafeNativeMethodsWrapper _safeNativeMethodsWrapper;
        private readonly ILogPathIntegrityMessage _logPathIntegrityMessage;

        public SymlinkJunctionPoint(ISafeNativeMethodsWrapper safeNativeMethodsWrapper, ILogPathIntegrityMessage logPathIntegrityMessage)
        {
            _safeNativeMethodsWrapper = safeNativeMethodsWrapper;
            _logPathIntegrityMessage = logPathIntegrityMessage;
        }

        /// <summary>
        /// this method detects if the path provided is a symlink or junction point
        /// </summary>
        /// <param name="filePath">path to check</param>
        /// <param name="targetPath">target path of the symlink or junction point</param>
        /// <returns>returns PathSymlinkJunctionReturn</returns>
        public PathSymlinkJunctionReturn IsPathSymlinkJunctionPoint(string filePath, ref string targetPath)
        {
            PathSymlinkJunctionReturn retVal = PathSymlinkJunctionReturn.SymLinkJunctionFailed;
            // The four-character device prefix is cut from the front of the substitute name, where
            // it has one, before it is reported as the target.
            int prefixIndex = 4;

            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    return retVal;
                }

                using (SafeFileHandle pathHandle = _safeNativeMethodsWrapper.CreateFileWrapper(
                    filePath,
                    GenericRead,
                    FileShare.ReadWrite,
                    IntPtr.Zero,
                    FileMode.Open,
                    FileFlagOpenReparsePoint | FileFlagBackupSemantics,
                    IntPtr.Zero))
                {
                    // A null handle from the wrapper is taken to mean a normal path.
                    if (pathHandle == null)
                    {
                        return PathSymlinkJunctionReturn.PathNormal;
                    }

                    // An invalid handle is logged and the result stays SymLinkJunctionFailed.
                    if (pathHandle.IsInvalid)
                    {
                        string message =
                            "IsPathSymlinkJunctionPoint - received an invalid handle for path " + filePath;
                        _logPathIntegrityMessage.NotifyLogMessage(
                            message,
                            Interfaces.LogMessageType.Error);
                    }
                    else
                    {
                        // The buffer holds the reparse structure plus the header, so a full reply
                        // fits.
                        int outBufferSize = Marshal.SizeOf(typeof(SafeNativeMethodsWrapper.ReparseDataBuffer))
                                            + ReparseHeaderSize;
                        IntPtr outBuffer = Marshal.AllocHGlobal(outBufferSize);

                        try
                        {
                            // For an entry that is not a reparse point this call fails with
                            // ERROR_NOT_A_REPARSE_POINT, which means an ordinary file or folder.
                            bool fSuccess = _safeNativeMethodsWrapper.DeviceIoControlWrapper(
                                pathHandle,
                                FSCTL_GET_REPARSE_POINT,
                                IntPtr.Zero,
                                0,
                                outBuffer,
                                (uint)outBufferSize,
                                out _,
                                IntPtr.Zero,
                                out int lpErrorCode);

                            if (!fSuccess && lpErrorCode == ErrorNotAReparsePoint)
                            {
                                retVal = PathSymlinkJunctionReturn.PathNormal;
                            }
                            else if (!fSuccess)
                            {
                                string message = $"{nameof(IsPathSymlinkJunctionPoint)} - DeviceIoControl raised error: {lpErrorCode}";
                                _logPathIntegrityMessage.NotifyLogMessage(message, Interfaces.LogMessageType.Error);
                            }
                            else
                            {
                                retVal = ProcessDeviceIoControlWrapperSuccessfulReturn(
                                    filePath,
                                    ref targetPath,
                                    outBuffer,
                                    prefixIndex);
                            }
                        }
                        finally
                        {
                            // The unmanaged buffer is always freed, whether the call fails or
                            // throws.
                            Marshal.FreeHGlobal(outBuffer);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message = "IsPathSymlinkJunctionPoint";
                _logPathIntegrityMessage.NotifyLogMessage(message, Interfaces.LogMessageType.Exception, ex);
            }

            return retVal;
        }

        /// <summary>
        /// This method validates if the children of <paramref name="filePath"/> 
        /// folder are symlinks or junctions
        /// </summary>
        /// <param name="filePath">current child path to validate</param>
        /// <returns>returns enum <see cref="PathSymlinkJunctionReturn"/></returns>
        public PathSymlinkJunctionReturn IsChildPathSymlinkJunction(string filePath)
        {
            PathSymlinkJunctionReturn retVal =
                PathSymlinkJunctionReturn.SymLinkJunctionFailed;
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    return retVal;
                }

                retVal = ValidatePathEntries(filePath);
            }
            catch (Exception ex)
            {
                _logPathIntegrityMessage.NotifyLogMessage(
                    $"IsChildPathSymlinkJunction - exception occurred while processing path: {filePath}",
                    Interfaces.LogMessageType.Exception,
                    ex);
            }

            return retVal;
        }

        /// <summary>
        /// This method validates if the parents of <paramref name="filePath"/>
        /// folder is a symlink or junction returns list of bad files to be fixed
        /// </summary>
        /// <param name="filePath">file path to check</param>
        /// <returns>List of objects containing the realpath of the symlink/junction and the symlink itself</returns>
        public List<Tuple<string, string>> IsParentPathSymlinkJunction(string filePath)
        {
            List<Tuple<string, string>> retVal = new List<Tuple<string, string>>();
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            try
            {
                StringBuilder folderPath = new StringBuilder();
                DirectoryInfo path = new DirectoryInfo(filePath);
                List<Tuple<string, bool>> pathParts = new List<Tuple<string, bool>>();
                // The list is built root first, so each loop pass appends one more level and
                // checks the path built so far.
                SplitPath(path, pathParts);
                foreach (Tuple<string, bool> folder in pathParts)
                {
                    string targetPath = string.Empty;
                    folderPath.Append(folder.Item1);
                    PathSymlinkJunctionReturn folderResult = IsPathSymlinkJunctionPoint(folderPath.ToString(), ref targetPath);
                    // The last element is the given path itself, so only its ancestors are
                    // reported.
                    if (folderResult == PathSymlinkJunctionReturn.PathSymlinkJunction &&
                        !ReferenceEquals(folder, pathParts.Last()))
                    {
                        retVal.Add(new Tuple<string, string>(folderPath.ToString(), targetPath));
                    }

                    // The root name already ends with a separator, so none is added after it.
                    if (!folder.Item2)
                    {
                        folderPath.Append(Path.DirectorySeparatorChar);
                    }
                }
            }
            catch (Exception ex)
            {
                string message = "IsParentPathSymlinkJunction - " +
                                   $"Exception occurred while processing path: {filePath}";
                _logPathIntegrityMessage.NotifyLogMessage(message, Interfaces.LogMessageType.Exception, ex);
                // Unlike the other checks, this one rethrows after logging.
                throw;
            }

            return retVal;
        }

        /// <summary>
        /// replaces either file/directory symlink/junction contents
        /// </summary>
        /// <param name="filePath">filepath of bad symlink/junction</param>
        /// <returns>PathSymlinkJunctionReturn</returns>
        public PathSymlinkJunctionReturn ReplaceSymlinkJunction(string filePath)
        {
            PathSymlinkJunctionReturn retVal = PathSymlinkJunctionReturn.SymLinkJunctionFailed;
            // An entry that is neither a directory nor a file gives SymLinkJunctionFailed.
            if (Directory.Exists(filePath))
            {
                retVal = ReplaceDirectorySymlinkJunction(filePath);
            }
            else if (File.Exists(filePath))
            {
                retVal = ReplaceFileSymlinkJunction(filePath);
            }

            return retVal;
        }

        /// <summary>
        /// replaces symlinks/junctions found below the given directory
        /// </summary>
        /// <param name="filePath">directory whose entries are corrected</param>
        /// <returns>PathSymlinkJunctionReturn</returns>
        public PathSymlinkJunctionReturn ReplaceChildSymlinkJunction(string filePath)
        {
            PathSymlinkJunctionReturn retVal = PathSymlinkJunctionReturn.SymLinkJunctionFailed;

            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    return retVal;
                }

                retVal = CorrectPathEntries(filePath);
            }
            catch (Exception ex)
            {
                _logPathIntegrityMessage.NotifyLogMessage(
                    $"IsChildPathSymlinkJunction - exception occurred while processing path: {filePath}",
                    Interfaces.LogMessageType.Exception,
                    ex);
            }

            return retVal;
        }

        /// <summary>
        /// Validates the path for symlinks and junctions
        /// </summary>
        /// <param name="filePath">path to be validated</param>
        /// <returns>enum PathSymlinkJunctionReturn</returns>
        private PathSymlinkJunctionReturn ValidatePathEntries(string filePath)
        {
            PathSymlinkJunctionReturn retVal = PathSymlinkJunctionReturn.PathNormal;
            string[] files = Directory.GetFileSystemEntries(filePath);
            foreach (string child in files)
            {
                string targetPath = string.Empty;
                retVal = IsPathSymlinkJunctionPoint(child, ref targetPath);
                // Ordinary subfolders are walked into, so links anywhere below are found.
                if (retVal == PathSymlinkJunctionReturn.PathNormal && Directory.Exists(child))
                {
                    retVal = ValidatePathEntries(child);
                }

                // The scan stops at the first link or failure and reports it.
                if (retVal == PathSymlinkJunctionReturn.PathSymlinkJunction || retVal == PathSymlinkJunctionReturn.SymLinkJunctionFailed)
                {
                    break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Check child files are symbolic or junctions-recursive
        /// </summary>
        /// <param name="filePath">path to check</param>
        /// <returns>enum PathSymlinkJunctionReturn</returns>
        private PathSymlinkJunctionReturn CorrectPathEntries(string filePath)
        {
            PathSymlinkJunctionReturn retVal = PathSymlinkJunctionReturn.PathNormal;
            string[] files = Directory.GetFileSystemEntries(filePath);
            foreach (string child in files)
            {
                string targetPath = string.Empty;
                retVal = IsPathSymlinkJunctionPoint(child, ref targetPath);
                if (retVal == PathSymlinkJunctionReturn.PathSymlinkJunction)
                {
                    // The child link is swapped for an empty entry and is not walked into.
                    retVal = ReplaceSymlinkJunction(child) == PathSymlinkJunctionReturn.PathNormal
                        ? PathSymlinkJunctionReturn.PathNormal
                        : PathSymlinkJunctionReturn.SymLinkJunctionFailed;
                }
                else if (retVal == PathSymlinkJunctionReturn.PathNormal && Directory.Exists(child))
                {
                    // Normal child folders are walked into recursively, so the whole tree is corrected.
                    retVal = CorrectPathEntries(child);
                }

                // One failure anywhere stops the walk, and later entries are left as they are.
                if (retVal == PathSymlinkJunctionReturn.SymLinkJunctionFailed)
                {
                    break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Recreate file for symlink/junction
        /// </summary>
        /// <param name="filePath">file to recreate</param>
        /// <returns>PathSymlinkJunctionReturn</returns>
        private PathSymlinkJunctionReturn ReplaceFileSymlinkJunction(string filePath)
        {
            PathSymlinkJunctionReturn retVal =
                PathSymlinkJunctionReturn.SymLinkJunctionFailed;
            try
            {
                File.Delete(filePath);
                // The new empty file is only created once the delete has really removed the entry.
                if (!File.Exists(filePath))
                {
                    File.Create(filePath).Dispose();
                    retVal = PathSymlinkJunctionReturn.PathNormal;
                }
            }
            catch (Exception ex)
            {
                _logPathIntegrityMessage.NotifyLogMessage(
                    $"ReplaceFileSymlinkJunction - exception occurred while processing path: {filePath}",
                    Interfaces.LogMessageType.Exception,
                    ex);
            }

            return retVal;
        }

        /// <summary>
        /// Recreate directory for symlink/junction
        /// </summary>
        /// <param name="filePath">directory to recreate</param>
        /// <returns>PathSymlinkJunctionReturn</returns>
        private PathSymlinkJunctionReturn ReplaceDirectorySymlinkJunction(string filePath)
        {
            PathSymlinkJunctionReturn retVal = PathSymlinkJunctionReturn.SymLinkJunctionFailed;
            try
            {
                // The delete is recursive, and the empty folder is only created after the old
                // entry is gone.
                Directory.Delete(filePath, true);
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                    retVal = PathSymlinkJunctionReturn.PathNormal;
                }
            }
            catch (Exception ex)
            {
                _logPathIntegrityMessage.NotifyLogMessage(
                    $"ReplaceDirectorySymlinkJunction - exception occurred while processing path: {filePath}",
                    Interfaces.LogMessageType.Exception,
                    ex);
            }

            return retVal;
        }


        /// <summary>
        /// Processes the wrapper Successful returns of <paramref name="filePath"/>
        /// </summary>
        /// <param name="filePath">filepath to check</param>
        /// <param name="targetPath">target if symlink/junction</param>
        /// <param name="outPtr">dataref</param>
        /// <param name="prefixIndex">index to split if symlink/junction</param>
        /// <returns>PathSymlinkJunctionReturn</returns>
        private PathSymlinkJunctionReturn ProcessDeviceIoControlWrapperSuccessfulReturn(string filePath, ref string targetPath, IntPtr outPtr, int prefixIndex)
        {
            PathSymlinkJunctionReturn retVal;
            SafeNativeMethodsWrapper.ReparseDataBuffer outData =
                Marshal.PtrToStructure<SafeNativeMethodsWrapper.ReparseDataBuffer>(outPtr);

            if (outData.ReparseTag == IoReparseTagSymlink || outData.ReparseTag == IoReparseTagMountPoint)
            {
                retVal = PathSymlinkJunctionReturn.PathSymlinkJunction;
                // Offset and length are byte counts into the names, and Unicode uses two bytes
                // for each character; a symbolic link's names follow its four bytes of flags.
                targetPath = Encoding.Unicode.GetString(
                    outData.PathBuffer,
                    outData.SubstituteNameOffset + (outData.ReparseTag == IoReparseTagSymlink ? sizeof(uint) : 0),
                    outData.SubstituteNameLength);
                // A relative symbolic link's target has no device prefix "\??\", so nothing is cut.
                if (targetPath.StartsWith(@"\??\", StringComparison.Ordinal))
                {
                    targetPath = targetPath.Remove(0, prefixIndex);
                }
                string message =
                    outData.ReparseTag == IoReparseTagSymlink
                        ? "IsPathSymlinkJunctionPoint - file: " +
                          filePath +
                          " is a symbolic, actual path: " +
                          targetPath
                        : "IsPathSymlinkJunctionPoint - file: " +
                          filePath +
                          " is a junction, actual path: " +
                          targetPath;
                _logPathIntegrityMessage.NotifyLogMessage(message, Interfaces.LogMessageType.Info);
            }
            else
            {
                retVal = PathSymlinkJunctionReturn.PathNormal;
            }

            return retVal;
        }

        /// <summary>
        /// this method recursively splits path 
        /// and stores it in the list,
        /// first the root then Users and so on
        /// </summary>
        /// <param name="path">directory to split</param>
        /// <param name="pathParts">List container for given <paramref name="path"/></param>
        private void SplitPath(DirectoryInfo path, List<Tuple<string, bool>> pathParts)
        {
            bool isRoot = false;
            if (path == null)
            {
                return;
            }

            // The parent is added first, so the list runs from the root down to this path.
            SplitPath(path.Parent, pathParts);

            // Only the entry with no parent, the root, is marked true.
            if (path.Parent == null)
            {
                isRoot = true;
            }

            pathParts.Add(new Tuple<string, bool>(path.Name, isRoot));
        }
    }
}
