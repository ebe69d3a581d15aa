using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Torritix.TrustedDevice.PathIntegrity.Interfaces
{
    /// <summary>
    /// Ensures that a path is free of symlinks or junction points and
    /// is accessible only by the given account
    /// </summary>
    public interface IPathIntegrity
    {
        /// <summary>
        /// Validates and corrects the path integrity of <paramref name="filePath"/>
        /// </summary>
        /// <param name="filePath">path to follow</param>
        /// <param name="rulesSet">security rules applied to the path</param>
        /// <param name="owner">owner for the given path</param>
        /// <returns>PathIntegrityReturn enum</returns>
        PathIntegrityReturn ValidateCorrectPathIntegrity(
            string filePath,
            HashSet<FileSystemAccessRule> rulesSet,
            SecurityIdentifier owner);
    }
}
