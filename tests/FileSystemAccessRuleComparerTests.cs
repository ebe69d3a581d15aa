/*
 * Checks that FileSystemAccessRuleComparer treats two rules as equal, with equal hash codes, when
 * they differ only in whether they are inherited. It also checks that rules differing in rights or
 * in the allow/deny type are not equal. Every rule is built for the Administrators SID with no
 * inheritance or propagation flags.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using Torritix.TrustedDevice.PathIntegrity.DataObjects;
using Xunit;

namespace Torritix.TrustedDevice.PathIntegrity.Tests
{
    public class FileSystemAccessRuleComparerTests
    {
        private static readonly SecurityIdentifier Administrators = new SecurityIdentifier("S-1-5-32-544");

        private static FileSystemAccessRule Rule(FileSystemRights rights, AccessControlType type, bool inherited = false)
        {
            // AccessRuleFactory is used because the public FileSystemAccessRule constructors offer
            // no way to set the inherited flag. The factory returns an AccessRule, hence the cast.
            return (FileSystemAccessRule)new FileSecurity().AccessRuleFactory(Administrators, (int)rights, inherited,
                InheritanceFlags.None, PropagationFlags.None, type);
        }

        [Fact]
        public void RulesAreEqualWhateverTheirInheritanceButNotWithOtherRightsOrType()
        {
            FileSystemAccessRuleComparer comparer = new FileSystemAccessRuleComparer();
            FileSystemAccessRule rule = Rule(FileSystemRights.FullControl, AccessControlType.Allow);
            FileSystemAccessRule inherited = Rule(FileSystemRights.FullControl, AccessControlType.Allow, true);

            Assert.True(comparer.Equals(rule, inherited));
            Assert.Equal(comparer.GetHashCode(rule), comparer.GetHashCode(inherited));
            Assert.False(comparer.Equals(rule, Rule(FileSystemRights.Read, AccessControlType.Allow)));
            Assert.False(comparer.Equals(rule, Rule(FileSystemRights.FullControl, AccessControlType.Deny)));
        }
    }
}
