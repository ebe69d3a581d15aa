using Torritix.TrustedDevice.PathIntegrity.Interfaces;
using System.Diagnostics.CodeAnalysis;
using System.Security.AccessControl;
using System.Security.Principal;


namespace Torritix.TrustedDevice.PathIntegrity.DataObjects
{
    /// <summary>
    /// This object is a wrapper to add file security functions
    /// as class function
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class FileSystemSecurityWrapper : IFileSystemSecurityWrapper
    {
        /// <summary>
        /// GetOwner Wrapper
        /// </summary>
        /// <param name="os"></param>
        /// <param name="targetType"></param>
        /// <returns></returns>
        public IdentityReference GetOwner(FileSystemSecurity os, System.Type targetType)
        {
            // Returns null for a null security object, and the null-conditional calls below do
            // nothing in that case.
            return os?.GetOwner(targetType);
        }

        /// <summary>
        /// SetOwner Wrapper
        /// </summary>
        /// <param name="os"></param>
        /// <param name="identity"></param>
        public void SetOwner(FileSystemSecurity os, SecurityIdentifier identity)
        {
            os?.SetOwner(identity);
        }

        /// <summary>
        /// GetAccessRules Wrapper
        /// </summary>
        /// <param name="os"></param>
        /// <param name="includeExplicit"></param>
        /// <param name="includeInherited"></param>
        /// <param name="targetType"></param>
        /// <returns></returns>
        public AuthorizationRuleCollection GetAccessRules(
            FileSystemSecurity os, 
            bool includeExplicit, 
            bool includeInherited, 
            System.Type targetType)
        {
            return os?.GetAccessRules(includeExplicit, includeInherited, targetType);
        }

        /// <summary>
        /// RemoveAccessRuleSpecific Wrapper
        /// </summary>
        /// <param name="os"></param>
        /// <param name="rule"></param>
        public void RemoveAccessRuleSpecific(FileSystemSecurity os, FileSystemAccessRule rule)
        {
            os?.RemoveAccessRuleSpecific(rule);
        }

        /// <summary>
        /// AddAccessRule Wrapper
        /// </summary>
        /// <param name="os"></param>
        /// <param name="rule"></param>
        public void AddAccessRule(FileSystemSecurity os, FileSystemAccessRule rule)
        {
            os?.AddAccessRule(rule);
        }

        /// <summary>
        /// SetAccessRuleProtection Wrapper
        /// </summary>
        /// <param name="os"></param>
        /// <param name="isProtected"></param>
        /// <param name="preserveInheritance"></param>
        public void SetAccessRuleProtection(
            FileSystemSecurity os, 
            bool isProtected, 
            bool preserveInheritance)
        {
            os?.SetAccessRuleProtection(isProtected, preserveInheritance);
        }
    }
}
