using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using Torritix.TrustedDevice.PathIntegrity.Interfaces;

namespace Torritix.TrustedDevice.PathIntegrity
{
    /// <summary>
    /// This class is responsible for ensuring that a directory is
    /// free of symlinks or junction points and also that a directory
    /// is accessible only by the given account
    /// </summary>
    public class PathIntegrity : IPathIntegrity
    {
        private readonly ISymlinkJunctionPoint _symlinkJunctionPoint;
        private readonly IPathAccessControl _pathAccessControl;
        private readonly ILogPathIntegrityMessage _logPathIntegrityMessage;

        /// <summary>
        /// Constructor for PathIntegrity, includes DI for unit testing
        /// </summary>
        /// <param name="symlinkJunctionPoint">reference to class with
        /// symlink/junction check and resolve mechanisms</param>
        /// <param name="pathAccessControl">reference to class with
        /// access control verification and replacement mechanisms</param>
        /// <param name="logPathIntegrityMessage">reference to class with
        /// mechanisms to log information</param>
        public PathIntegrity(
            ISymlinkJunctionPoint symlinkJunctionPoint,
            IPathAccessControl pathAccessControl,
            ILogPathIntegrityMessage logPathIntegrityMessage)
        {
            _logPathIntegrityMessage = logPathIntegrityMessage ?? throw new ArgumentNullException(nameof(logPathIntegrityMessage));
            _symlinkJunctionPoint = symlinkJunctionPoint ?? throw new ArgumentNullException(nameof(symlinkJunctionPoint));
            _pathAccessControl = pathAccessControl ?? throw new ArgumentNullException(nameof(pathAccessControl));
        }

        /// <summary>
        /// This validates that the path provided has correct path integrity
        /// </summary>
        /// <param name="filePath">path to follow</param>
        /// <param name="rulesSet">security rules applied to the path</param>
        /// <param name="owner">owner for the given path</param>
        /// <returns>PathIntegrityReturn enum</returns>
        public PathIntegrityReturn ValidateCorrectPathIntegrity(
            string filePath,
            HashSet<FileSystemAccessRule> rulesSet,
            SecurityIdentifier owner)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }

            if (rulesSet == null)
            {
                throw new ArgumentNullException(nameof(rulesSet));
            }

            if (owner == null)
            {
                throw new ArgumentNullException(nameof(owner));
            }

            // Links are dealt with before the access rules, so the rules are checked on the real
            // entry and not on a link target.
            if (ValidateCorrectPathSymlinkJunction(filePath) != Interfaces.PathSymlinkJunctionReturn.PathNormal)
            {
                return PathIntegrityReturn.Failed;
            }

            PathAccessControlReturn accessControlResult = ValidateCorrectPathAccessControl(filePath, rulesSet, owner);
            // A Replaced result counts as success because the rules have just been rewritten to
            // the required set.
            return accessControlResult == PathAccessControlReturn.Valid ||
                   accessControlResult == PathAccessControlReturn.Replaced ?
                   PathIntegrityReturn.Success : PathIntegrityReturn.Failed;
        }

        /// <summary>
        /// This method validates and cleans <paramref name="filePath"/>
        /// path and its child path for symlink and junction points
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns>returns PathNormal on success, which
        /// implies that the path given is no longer a junction
        /// or symlink point</returns>
        private PathSymlinkJunctionReturn ValidateCorrectPathSymlinkJunction(string filePath)
        {
            string targetPath = string.Empty;
            // A failed check on the path itself is only logged; its children are not scanned.
            PathSymlinkJunctionReturn retVal = _symlinkJunctionPoint.IsPathSymlinkJunctionPoint(filePath, ref targetPath);
            switch (retVal)
            {
                case PathSymlinkJunctionReturn.PathNormal:
                    // Children are checked first, and replacement only starts once a link has been
                    // found.
                    retVal = _symlinkJunctionPoint.IsChildPathSymlinkJunction(filePath);
                    if (retVal == PathSymlinkJunctionReturn.PathSymlinkJunction)
                    {
                        retVal = _symlinkJunctionPoint.ReplaceChildSymlinkJunction(filePath);
                    }

                    break;
                case PathSymlinkJunctionReturn.PathSymlinkJunction:
                    // A top-level link is replaced by an empty file or folder, and its children
                    // are not visited.
                    retVal = _symlinkJunctionPoint.ReplaceSymlinkJunction(filePath);
                    break;
                case PathSymlinkJunctionReturn.SymLinkJunctionFailed:
                    _logPathIntegrityMessage.NotifyLogMessage(
                        $"ValidateCorrectPathSymlinkJunction - Failed to validate path for symlink or junction - path: {filePath}",
                        Interfaces.LogMessageType.Error);
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Validates and corrects given <paramref name="filePath"/>
        /// access control lists 
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        private PathAccessControlReturn ValidateCorrectPathAccessControl(
            string filePath,
            HashSet<FileSystemAccessRule> rulesSet,
            SecurityIdentifier owner)
        {
            PathAccessControlReturn retVal =
                _pathAccessControl.VerifyAccessRules(filePath, rulesSet, owner);
            // Only Invalid leads to a rewrite; a Failed check is logged and returned as it is.
            if (retVal == PathAccessControlReturn.Invalid)
            {
                retVal = _pathAccessControl.ReplaceAccessRules(filePath, rulesSet, owner);
            }
            else if (retVal == PathAccessControlReturn.Failed)
            {
                _logPathIntegrityMessage.NotifyLogMessage(
                       $"ValidateCorrectPathAccessControl - Failed to validate access control for path: {filePath}",
                       Interfaces.LogMessageType.Error);
            }

            return retVal;
        }
    }
}
