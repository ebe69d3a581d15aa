using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Torritix.TrustedDevice.PathIntegrity.Interfaces
{
    /// <summary>
    /// Verifies and replaces the access control of a path
    /// </summary>
    public interface IPathAccessControl
    {
        /// <summary>
        /// Verify for invalid or valid
        /// </summary>
        /// <param name="path">path for folder or file</param>
        /// <param name="rulesSet">expected set of system rules</param>
        /// <param name="owner">owner</param>
        /// <returns>PathAccessControlReturn enum</returns>
        PathAccessControlReturn VerifyAccessRules(
            string path,
            HashSet<FileSystemAccessRule> rulesSet,
            SecurityIdentifier owner);

        /// <summary>
        /// Replace access rule for specific path
        /// </summary>
        /// <param name="path">path for folder or file</param>
        /// <param name="rulesSet">entire set of new system rules to applied</param>
        /// <param name="owner">owner</param>
        /// <returns>PathAccessControlReturn enum</returns>
        PathAccessControlReturn ReplaceAccessRules(
            string path,
            HashSet<FileSystemAccessRule> rulesSet,
            SecurityIdentifier owner);
    }
}
