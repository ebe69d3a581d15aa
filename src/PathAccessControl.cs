using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using Torritix.TrustedDevice.PathIntegrity.Interfaces;

namespace Torritix.TrustedDevice.PathIntegrity
{
    /// <summary>
    /// this class is responsible to verify and replace access control
    /// for paths provided
    /// </summary>
    public class PathAccessControl : IPathAccessControl
    {
        private readonly ILogPathIntegrityMessage _logPathIntegrityMessage;
        private readonly IFileSystemSecurityWrapper _fileSystemSecurityWrapper;
        private readonly ISafeNativeMethodsWrapper _safeNativeMethodsWrapper;

        /// <summary>
        /// Constructor for PathAccessControl, for unit testing
        /// </summary>
        /// <param name="logPathIntegrityMessage">reference to class with
        /// mechanisms to log information</param>
        /// <param name="fileSystemSecurityWrapper">reference to file system security
        /// wrapper</param>
        /// <param name="safeNativeMethodsWrapper">reference to win32 functions or
        /// wrapper</param>
        public PathAccessControl(
            ILogPathIntegrityMessage logPathIntegrityMessage,
            IFileSystemSecurityWrapper fileSystemSecurityWrapper,
            ISafeNativeMethodsWrapper safeNativeMethodsWrapper)
        {
            _logPathIntegrityMessage = logPathIntegrityMessage;
            _fileSystemSecurityWrapper = fileSystemSecurityWrapper;
            _safeNativeMethodsWrapper = safeNativeMethodsWrapper;
        }

        /// <summary>
        /// Verify for invalid or valid
        /// </summary>
        /// <param name="path">path for folder or file</param>
        /// <param name="rulesSet">expected set of system rules</param>
        /// <param name="owner">owner</param>
        /// <returns>PathAccessControlReturn enum</returns>
        public PathAccessControlReturn VerifyAccessRules(
            string path,
            HashSet<FileSystemAccessRule> rulesSet,
            SecurityIdentifier owner)
        {
            PathAccessControlReturn retVal = PathAccessControlReturn.Failed;

            // Every failure, including the argument checks below, is caught and logged, so callers
            // see Failed rather than an exception.
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    throw new ArgumentNullException(nameof(path));
                }

                if (rulesSet == null)
                {
                    throw new ArgumentNullException(nameof(rulesSet));
                }

                if (owner == null)
                {
                    throw new ArgumentNullException(nameof(owner));
                }

                // A directory is tried first; a path that is neither directory nor file leaves the
                // result at Failed.
                DirectoryInfo dInfo = new DirectoryInfo(path);
                if (dInfo.Exists)
                {
                    retVal = VerifyFileSystemRules(dInfo.GetAccessControl(), rulesSet, owner);
                }

                else
                {
                    FileInfo fInfo = new FileInfo(path);
                    if (fInfo.Exists)
                    {
                        retVal = VerifyFileSystemRules(fInfo.GetAccessControl(), rulesSet, owner);
                    }
                }
            }
            catch (Exception ex)
            {
                _logPathIntegrityMessage.NotifyLogMessage(
                    "VerifyAccessRules - Caught exception when trying to verify access control for: " + path + " ",
                    Interfaces.LogMessageType.Exception,
                    ex);
            }

            return retVal;
        }

        /// <summary>
        /// Replace access rule for specific path
        /// </summary>
        /// <param name="path">path for folder or file</param>
        /// <param name="rulesSet">entire set of new system rules to applied</param>
        /// <param name="owner">owner</param>
        /// <returns>PathAccessControlReturn enum</returns>
        public PathAccessControlReturn ReplaceAccessRules(
            string path,
            HashSet<FileSystemAccessRule> rulesSet,
            SecurityIdentifier owner)
        {
            PathAccessControlReturn retVal = PathAccessControlReturn.Failed;

            try
            {

                if (string.IsNullOrEmpty(path))
                {
                    throw new ArgumentNullException(nameof(path));
                }

                if (rulesSet == null)
                {
                    throw new ArgumentNullException(nameof(rulesSet));
                }

                if (owner == null)
                {
                    throw new ArgumentNullException(nameof(owner));
                }

                DirectoryInfo dInfo = new DirectoryInfo(path);
                if (dInfo.Exists)
                {
                    DirectorySecurity dSecurity = dInfo.GetAccessControl();
                    // The security object is only changed in memory here; nothing reaches disk
                    // until SetAccessControl on the next line.
                    ReplaceFileSystemRules(path, dSecurity, rulesSet, owner);
                    dInfo.SetAccessControl(dSecurity);
                    retVal = PathAccessControlReturn.Replaced;
                }

                else
                {
                    FileInfo fInfo = new FileInfo(path);
                    if (fInfo.Exists)
                    {
                        FileSecurity fSecurity = fInfo.GetAccessControl();
                        ReplaceFileSystemRules(path, fSecurity, rulesSet, owner);
                        fInfo.SetAccessControl(fSecurity);
                        retVal = PathAccessControlReturn.Replaced;
                    }
                }
            }
            catch (Exception ex)
            {
                _logPathIntegrityMessage.NotifyLogMessage(
                    "ReplaceAccessRules - Caught exception when trying to replace access control for: " + path + " ",
                    Interfaces.LogMessageType.Exception,
                    ex);
            }

            return retVal;
        }

        /// <summary>
        /// Replace rules private method
        /// </summary>
        /// <param name="path">path for folder or file</param>
        /// <param name="os">security object of the path</param>
        /// <param name="rulesSet">rule set</param>
        /// <param name="owner">owner of file</param>
        private void ReplaceFileSystemRules(
            string path,
            FileSystemSecurity os,
            HashSet<FileSystemAccessRule> rulesSet,
            SecurityIdentifier owner)
        {
            // Setting an owner other than the caller usually needs the restore privilege, so
            // failing to enable it is only a warning and the attempt still goes ahead.
            if (!_safeNativeMethodsWrapper.EnableRestorePrivilege())
            {
                _logPathIntegrityMessage.NotifyLogMessage(
                    "ReplaceFileSystemRules - Unable to enable restore privilege for: " + path + " ",
                    Interfaces.LogMessageType.Warning);
            }

            _fileSystemSecurityWrapper.SetOwner(os, owner);

            // Inherited rules are read too, so rules coming from the parent also count as extras
            // when they differ from the required set.
            HashSet<FileSystemAccessRule> origRuleSet = _fileSystemSecurityWrapper
                .GetAccessRules(os, true, true, typeof(SecurityIdentifier))
                .Cast<FileSystemAccessRule>()
                .ToHashSet(new DataObjects.FileSystemAccessRuleComparer());

            // Example: with rules {A, B, C} on the object and {A, B} required, only C is left here
            // to be removed.
            origRuleSet.ExceptWith(rulesSet);

            // Protection turns off inheritance without copying the inherited rules, so only
            // explicit rules remain after this.
            _fileSystemSecurityWrapper.SetAccessRuleProtection(os, true, false);
            foreach (FileSystemAccessRule rule in origRuleSet)
            {
                _fileSystemSecurityWrapper.RemoveAccessRuleSpecific(os, rule);
            }

            // The required rules are added only after the extras are gone, since an added rule
            // merges into an existing one for the same identity, which may be an extra.
            foreach (FileSystemAccessRule rule in rulesSet)
            {
                _fileSystemSecurityWrapper.AddAccessRule(os, rule);
            }
        }

        /// <summary>
        /// Verify file system rules against given data
        /// </summary>
        /// <param name="os">security object of the path</param>
        /// <param name="rulesSet">rule set</param>
        /// <param name="owner">owner of file</param>
        /// <returns>PathAccessControlReturn enum</returns>
        private PathAccessControlReturn VerifyFileSystemRules(
            FileSystemSecurity os,
            HashSet<FileSystemAccessRule> rulesSet,
            SecurityIdentifier owner)
        {
            var retVal = PathAccessControlReturn.Failed;
            // A wrong owner is reported as Invalid straight away, without the rules being
            // compared.
            if (!_fileSystemSecurityWrapper.GetOwner(os, typeof(SecurityIdentifier)).Equals(owner))
            {
                retVal = PathAccessControlReturn.Invalid;
            }
            else
            {
                HashSet<FileSystemAccessRule> currentRuleSet = _fileSystemSecurityWrapper
                    .GetAccessRules(os, true, true, typeof(SecurityIdentifier))
                    .Cast<FileSystemAccessRule>()
                    .ToHashSet(new DataObjects.FileSystemAccessRuleComparer());

                // The comparer decides which rules are equal; any extra or missing rule makes the
                // result Invalid.
                if (!currentRuleSet.SetEquals(rulesSet))
                {
                    retVal = PathAccessControlReturn.Invalid;
                }
                else
                {
                    retVal = PathAccessControlReturn.Valid;
                }
            }

            return retVal;
        }
    }
}
