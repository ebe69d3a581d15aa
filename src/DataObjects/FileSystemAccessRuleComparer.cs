using System.Collections.Generic;
using System.Security.AccessControl;

namespace Torritix.TrustedDevice.PathIntegrity.DataObjects
{
    /// <summary>
    /// This object compares file system access rules by identity, rights,
    /// access control type, inheritance and propagation flags; whether a
    /// rule is inherited does not count
    /// </summary>
    public class FileSystemAccessRuleComparer : IEqualityComparer<FileSystemAccessRule>
    {
        /// <summary>
        /// Compares two rules
        /// </summary>
        /// <param name="x">first rule</param>
        /// <param name="y">second rule</param>
        /// <returns>true when both rules grant or deny the same</returns>
        public bool Equals(FileSystemAccessRule x, FileSystemAccessRule y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return x.IdentityReference.Equals(y.IdentityReference) &&
                   x.FileSystemRights == y.FileSystemRights &&
                   x.AccessControlType == y.AccessControlType &&
                   x.InheritanceFlags == y.InheritanceFlags &&
                   x.PropagationFlags == y.PropagationFlags;
        }

        /// <summary>
        /// Hash code that agrees with <see cref="Equals(FileSystemAccessRule, FileSystemAccessRule)"/>
        /// </summary>
        /// <param name="obj">rule</param>
        /// <returns>hash code</returns>
        public int GetHashCode(FileSystemAccessRule obj)
        {
            if (obj == null)
            {
                return 0;
            }

            return obj.IdentityReference.GetHashCode() ^
                   ((int)obj.FileSystemRights * 31) ^
                   ((int)obj.AccessControlType << 24) ^
                   ((int)obj.InheritanceFlags << 26) ^
                   ((int)obj.PropagationFlags << 28);
        }
    }
}
