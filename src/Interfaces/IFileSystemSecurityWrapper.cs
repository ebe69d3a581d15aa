using System.Security.AccessControl;
using System.Security.Principal;

namespace Torritix.TrustedDevice.PathIntegrity.Interfaces
{
    /// <summary>
    /// File system security functions as class functions
    /// </summary>
    public interface IFileSystemSecurityWrapper
    {
        /// <summary>
        /// Gets the owner of <paramref name="os"/>
        /// </summary>
        /// <param name="os">security object</param>
        /// <param name="targetType">identity type of the owner</param>
        /// <returns>owner</returns>
        IdentityReference GetOwner(FileSystemSecurity os, System.Type targetType);

        /// <summary>
        /// Sets the owner of <paramref name="os"/>
        /// </summary>
        /// <param name="os">security object</param>
        /// <param name="identity">new owner</param>
        void SetOwner(FileSystemSecurity os, SecurityIdentifier identity);

        /// <summary>
        /// Gets the access rules of <paramref name="os"/>
        /// </summary>
        /// <param name="os">security object</param>
        /// <param name="includeExplicit">include explicit rules</param>
        /// <param name="includeInherited">include inherited rules</param>
        /// <param name="targetType">identity type of the rules</param>
        /// <returns>access rules</returns>
        AuthorizationRuleCollection GetAccessRules(
            FileSystemSecurity os,
            bool includeExplicit,
            bool includeInherited,
            System.Type targetType);

        /// <summary>
        /// Removes exactly <paramref name="rule"/> from <paramref name="os"/>
        /// </summary>
        /// <param name="os">security object</param>
        /// <param name="rule">rule to remove</param>
        void RemoveAccessRuleSpecific(FileSystemSecurity os, FileSystemAccessRule rule);

        /// <summary>
        /// Adds <paramref name="rule"/> to <paramref name="os"/>
        /// </summary>
        /// <param name="os">security object</param>
        /// <param name="rule">rule to add</param>
        void AddAccessRule(FileSystemSecurity os, FileSystemAccessRule rule);

        /// <summary>
        /// Sets the protection of the access rules of <paramref name="os"/>
        /// </summary>
        /// <param name="os">security object</param>
        /// <param name="isProtected">protect the rules from inheritance</param>
        /// <param name="preserveInheritance">keep inherited rules as explicit ones</param>
        void SetAccessRuleProtection(FileSystemSecurity os, bool isProtected, bool preserveInheritance);
    }
}
