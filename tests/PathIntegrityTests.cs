/*
 * Tests PathIntegrity against a temporary link tree that is built fresh for each test and disposed
 * afterwards, always with one rule set and one owner. One test uses the tree's real link handling
 * and access control. It checks that links at a path, and links nested below it, become ordinary
 * entries while their targets stay unchanged. Another test checks each null argument, and a theory
 * swaps in a fake access check to pin how each verdict maps to a result, a rule replacement and an
 * error log entry.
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
    public class PathIntegrityTests : IDisposable
    {
        /// <summary>
        /// The same owner SID is passed to every call and is also the identity the single rule
        /// grants access to.
        /// </summary>
        private static readonly SecurityIdentifier Owner = new SecurityIdentifier("S-1-5-32-544");

        /// <summary>
        /// xUnit builds a new instance of this class per test, so each test gets its own tree,
        /// which Dispose removes.
        /// </summary>
        private readonly LinkTree _tree = new LinkTree();

        /// <summary>
        /// Holds one full-control allow rule inherited by subfolders and files; the tests only pass
        /// it through to PathIntegrity.
        /// </summary>
        private readonly HashSet<FileSystemAccessRule> _rules = new HashSet<FileSystemAccessRule>
        {
            new FileSystemAccessRule(Owner, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow)
        };

        public void Dispose()
        {
            _tree.Dispose();
        }

        [Fact]
        public void ValidateCorrectPathIntegrityReplacesALinkAtTheTopAndLinksBelow()
        {
            PathIntegrity pathIntegrity = new PathIntegrity(_tree.SymlinkJunctionPoint, _tree.PathAccessControl, _tree.Log);
            string dirLink = Path.Combine(_tree.Watched, "dirlink");
            string deepLink = Path.Combine(_tree.Watched, "sub", "deep");

            // The first call targets the link itself, which should become an empty real folder
            // rather than one holding the target's content.
            pathIntegrity.ValidateCorrectPathIntegrity(dirLink, _rules, Owner);
            Assert.False(LinkTree.IsLink(dirLink));
            Assert.Empty(Directory.GetFileSystemEntries(dirLink));

            // The second call, on the watched root, must also reach links nested deeper, such as
            // sub/deep, and the file link.
            pathIntegrity.ValidateCorrectPathIntegrity(_tree.Watched, _rules, Owner);
            Assert.False(LinkTree.IsLink(deepLink));
            Assert.False(LinkTree.IsLink(Path.Combine(_tree.Watched, "filelink")));
            // Replacing links must never change what they pointed at.
            _tree.AssertTargetsUntouched();
        }

        [Fact]
        public void ValidateCorrectPathIntegrityThrowsForEachMissingArgument()
        {
            PathIntegrity pathIntegrity = new PathIntegrity(_tree.SymlinkJunctionPoint, _tree.PathAccessControl, _tree.Log);

            // Each argument is checked on its own, so a missing check on any one of them fails the
            // test.
            Assert.Throws<ArgumentNullException>(() => pathIntegrity.ValidateCorrectPathIntegrity(null, _rules, Owner));
            Assert.Throws<ArgumentNullException>(() => pathIntegrity.ValidateCorrectPathIntegrity(_tree.Watched, null, Owner));
            Assert.Throws<ArgumentNullException>(() => pathIntegrity.ValidateCorrectPathIntegrity(_tree.Watched, _rules, null));
        }

        [Theory]
        [InlineData(PathAccessControlReturn.Valid, PathIntegrityReturn.Success, false)]
        [InlineData(PathAccessControlReturn.Invalid, PathIntegrityReturn.Success, true)]
        [InlineData(PathAccessControlReturn.Failed, PathIntegrityReturn.Failed, false)]
        public void ValidateCorrectPathIntegrityActsOnTheAccessCheck(
            PathAccessControlReturn verified,
            PathIntegrityReturn expected,
            bool replaced)
        {
            FakePathAccessControl accessControl = new FakePathAccessControl(verified);
            PathIntegrity pathIntegrity = new PathIntegrity(_tree.SymlinkJunctionPoint, accessControl, _tree.Log);

            // The outcome here rests only on the fake's verdict for the data folder.
            Assert.Equal(expected, pathIntegrity.ValidateCorrectPathIntegrity(_tree.DataFolder, _rules, Owner));
            Assert.Equal(replaced, accessControl.Replaced);
            // An error message is expected exactly when the check failed; the Valid and Invalid
            // cases must log none.
            Assert.Equal(verified == PathAccessControlReturn.Failed,
                _tree.Messages.Exists(m => m.MessageType == LogMessageType.Error));
        }

        /// <summary>
        /// Windows access rules can't be read here, so the access check answers as told
        /// </summary>
        private class FakePathAccessControl : IPathAccessControl
        {
            /// <summary>
            /// The verdict every VerifyAccessRules call returns, whatever path, rules or owner it
            /// is given.
            /// </summary>
            private readonly PathAccessControlReturn _verified;

            public FakePathAccessControl(PathAccessControlReturn verified)
            {
                _verified = verified;
            }

            /// <summary>
            /// Records whether PathIntegrity asked for the rules to be replaced; the theory
            /// compares it with its expected flag.
            /// </summary>
            public bool Replaced { get; private set; }

            public PathAccessControlReturn VerifyAccessRules(
                string path, HashSet<FileSystemAccessRule> rulesSet, SecurityIdentifier owner)
            {
                return _verified;
            }

            public PathAccessControlReturn ReplaceAccessRules(
                string path, HashSet<FileSystemAccessRule> rulesSet, SecurityIdentifier owner)
            {
                Replaced = true;
                // Reports a replacement without touching the disk.
                return PathAccessControlReturn.Replaced;
            }
        }
    }
}
