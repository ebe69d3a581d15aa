/*
 * Checks that VerifyAccessRules and ReplaceAccessRules both return Failed, rather than throwing,
 * when an argument is missing or the path does not exist. xUnit builds a new instance per test, so
 * each test gets its own LinkTree and its own Messages list, and Dispose deletes that tree
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Torritix.TrustedDevice.PathIntegrity.Interfaces;
using Xunit;

namespace Torritix.TrustedDevice.PathIntegrity.Tests
{
    public class PathAccessControlTests : IDisposable
    {
        private readonly LinkTree _tree = new LinkTree();

        public void Dispose()
        {
            _tree.Dispose();
        }

        public static IEnumerable<object[]> MissingArguments()
        {
            // Rules and owner hold valid values, so each row leaves exactly one argument missing
            // or empty: null path, empty path, null rules, or null owner.
            HashSet<FileSystemAccessRule> rules = new HashSet<FileSystemAccessRule>();
            SecurityIdentifier owner = new SecurityIdentifier("S-1-5-32-544");
            yield return new object[] { null, rules, owner };
            yield return new object[] { string.Empty, rules, owner };
            yield return new object[] { Path.GetTempPath(), null, owner };
            yield return new object[] { Path.GetTempPath(), rules, null };
        }

        [Theory]
        [MemberData(nameof(MissingArguments))]
        public void VerifyAndReplaceLogAndFailForAMissingArgument(
            string path,
            HashSet<FileSystemAccessRule> rules,
            SecurityIdentifier owner)
        {
            Assert.Equal(PathAccessControlReturn.Failed, _tree.PathAccessControl.VerifyAccessRules(path, rules, owner));
            Assert.Equal(PathAccessControlReturn.Failed, _tree.PathAccessControl.ReplaceAccessRules(path, rules, owner));

            // Across both calls exactly two logged messages must carry an ArgumentNullException,
            // and this holds for the empty path row as well. A missing argument is therefore
            // reported through the log while the call still returns Failed.
            Assert.Equal(2, _tree.Messages.FindAll(m => m.ExceptionInfo is ArgumentNullException).Count);
        }

        [Fact]
        public void VerifyAndReplaceFailForAMissingPath()
        {
            // The path is combined under the fresh root but never created, so it is known not to
            // exist when both calls run.
            string missing = Path.Combine(_tree.Root, "missing");
            HashSet<FileSystemAccessRule> rules = new HashSet<FileSystemAccessRule>();
            SecurityIdentifier owner = new SecurityIdentifier("S-1-5-32-544");

            Assert.Equal(PathAccessControlReturn.Failed, _tree.PathAccessControl.VerifyAccessRules(missing, rules, owner));
            Assert.Equal(PathAccessControlReturn.Failed, _tree.PathAccessControl.ReplaceAccessRules(missing, rules, owner));
        }
    }
}
