/*
 * Exercises the tree's SymlinkJunctionPoint on a fresh temporary tree per test. Detection tests
 * check that a link reports its target through the ref argument, that plain files and folders
 * report normal, and that a missing path fails with a logged error. Further tests scan below and
 * above a path for links. Replacement tests check that links become empty real entries while their
 * targets and ordinary files stay as they were.
 */
using System;
using System.IO;
using Torritix.TrustedDevice.PathIntegrity.Interfaces;
using Xunit;

namespace Torritix.TrustedDevice.PathIntegrity.Tests
{
    public class SymlinkJunctionPointTests : IDisposable
    {
        private readonly LinkTree _tree = new LinkTree();

        public void Dispose()
        {
            _tree.Dispose();
        }

        [Fact]
        public void IsPathSymlinkJunctionPointTellsLinksFromOrdinaryAndMissingPaths()
        {
            // The same variable receives the target of each link found and is reused across the
            // calls below.
            string target = string.Empty;
            Assert.Equal(PathSymlinkJunctionReturn.PathSymlinkJunction,
                _tree.SymlinkJunctionPoint.IsPathSymlinkJunctionPoint(Path.Combine(_tree.Watched, "dirlink"), ref target));
            Assert.Equal(_tree.DataFolder, target);

            Assert.Equal(PathSymlinkJunctionReturn.PathSymlinkJunction,
                _tree.SymlinkJunctionPoint.IsPathSymlinkJunctionPoint(Path.Combine(_tree.Watched, "filelink"), ref target));
            Assert.Equal(_tree.TargetFile, target);

            // A relative target has no device prefix, so none is cut from it.
            LinkTree.Link(Path.Combine(_tree.Root, "relative"), "data");
            Assert.Equal(PathSymlinkJunctionReturn.PathSymlinkJunction,
                _tree.SymlinkJunctionPoint.IsPathSymlinkJunctionPoint(Path.Combine(_tree.Root, "relative"), ref target));
            Assert.Equal("data", target);

            // For ordinary paths only the return value is asserted, not what target holds.
            Assert.Equal(PathSymlinkJunctionReturn.PathNormal,
                _tree.SymlinkJunctionPoint.IsPathSymlinkJunctionPoint(Path.Combine(_tree.Watched, "plain.txt"), ref target));
            Assert.Equal(PathSymlinkJunctionReturn.PathNormal,
                _tree.SymlinkJunctionPoint.IsPathSymlinkJunctionPoint(_tree.Watched, ref target));
            // Neither an ordinary file nor an ordinary folder may be treated as a failure.
            Assert.DoesNotContain(_tree.Messages, m => m.MessageType == LogMessageType.Error);

            // A path that doesn't exist counts as a failure rather than as normal, and it is
            // logged as an error.
            Assert.Equal(PathSymlinkJunctionReturn.SymLinkJunctionFailed,
                _tree.SymlinkJunctionPoint.IsPathSymlinkJunctionPoint(Path.Combine(_tree.Root, "missing"), ref target));
            Assert.Contains(_tree.Messages, m => m.MessageType == LogMessageType.Error);
        }

        [Fact]
        public void IsChildPathSymlinkJunctionFindsLinksBelowSubfolders()
        {
            // With both top-level links removed, the sub/deep link remains, so a match shows that
            // the scan reaches into subfolders.
            File.Delete(Path.Combine(_tree.Watched, "dirlink"));
            File.Delete(Path.Combine(_tree.Watched, "filelink"));

            Assert.Equal(PathSymlinkJunctionReturn.PathSymlinkJunction,
                _tree.SymlinkJunctionPoint.IsChildPathSymlinkJunction(_tree.Watched));
            // The data folder is expected to contain no links, so the scan comes back normal.
            Assert.Equal(PathSymlinkJunctionReturn.PathNormal,
                _tree.SymlinkJunctionPoint.IsChildPathSymlinkJunction(_tree.DataFolder));
        }

        [Fact]
        public void IsParentPathSymlinkJunctionListsOnlyLinkedAncestors()
        {
            string dirLink = Path.Combine(_tree.Watched, "dirlink");

            // Of the ancestors of content.txt, only dirlink is a link, so exactly one pair of link
            // and target is expected.
            var parents = _tree.SymlinkJunctionPoint.IsParentPathSymlinkJunction(Path.Combine(dirLink, "content.txt"));

            Assert.Equal(new[] { Tuple.Create(dirLink, _tree.DataFolder) }, parents);
            // A path isn't counted among its own parents, so a link with no linked ancestors gives
            // an empty result.
            Assert.Empty(_tree.SymlinkJunctionPoint.IsParentPathSymlinkJunction(dirLink));
        }

        [Fact]
        public void ReplaceSymlinkJunctionLeavesAnEmptyFolderOrFileAndTheTargetUntouched()
        {
            string dirLink = Path.Combine(_tree.Watched, "dirlink");
            string fileLink = Path.Combine(_tree.Watched, "filelink");

            // Once replaced, both a folder link and a file link report PathNormal.
            Assert.Equal(PathSymlinkJunctionReturn.PathNormal, _tree.SymlinkJunctionPoint.ReplaceSymlinkJunction(dirLink));
            Assert.Equal(PathSymlinkJunctionReturn.PathNormal, _tree.SymlinkJunctionPoint.ReplaceSymlinkJunction(fileLink));

            Assert.False(LinkTree.IsLink(dirLink));
            Assert.Empty(Directory.GetFileSystemEntries(dirLink));
            Assert.False(LinkTree.IsLink(fileLink));
            // A file link becomes an empty file rather than a copy of its target's content.
            Assert.Equal(0, new FileInfo(fileLink).Length);
            _tree.AssertTargetsUntouched();
        }

        [Fact]
        public void ReplaceChildSymlinkJunctionReplacesEveryLinkBelowTheFolder()
        {
            Assert.Equal(PathSymlinkJunctionReturn.PathNormal,
                _tree.SymlinkJunctionPoint.ReplaceChildSymlinkJunction(_tree.Watched));

            Assert.False(LinkTree.IsLink(Path.Combine(_tree.Watched, "dirlink")));
            Assert.False(LinkTree.IsLink(Path.Combine(_tree.Watched, "filelink")));
            Assert.False(LinkTree.IsLink(Path.Combine(_tree.Watched, "sub", "deep")));
            // An ordinary file lying beside the links keeps its content.
            Assert.Equal("plain", File.ReadAllText(Path.Combine(_tree.Watched, "plain.txt")));
            // A second scan confirms that no link survived anywhere below the folder.
            Assert.Equal(PathSymlinkJunctionReturn.PathNormal,
                _tree.SymlinkJunctionPoint.IsChildPathSymlinkJunction(_tree.Watched));
            _tree.AssertTargetsUntouched();
        }
    }
}
