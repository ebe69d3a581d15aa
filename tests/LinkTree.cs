/*
 * Builds a throwaway folder tree under the temp folder with plain files, folders and symbolic
 * links. It wires SymlinkJunctionPoint and PathAccessControl to one shared logger, and every
 * message that logger raises is collected in Messages. Tests create one instance per test and
 * dispose it to delete the whole tree. Links are made through libc, so the tree needs a platform
 * whose libc offers symlink.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Torritix.TrustedDevice.PathIntegrity.DataObjects;
using Torritix.TrustedDevice.PathIntegrity.Interfaces;

namespace Torritix.TrustedDevice.PathIntegrity.Tests
{
    /// <summary>
    /// A fresh temp folder holding ordinary entries and links, and the library's
    /// classes joined as the library joins them, with every log message kept
    /// </summary>
    public class LinkTree : IDisposable
    {
        public LinkTree()
        {
            // A random file name gives each instance its own root, so separate instances never
            // share entries.
            Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(Root, "data"));
            File.WriteAllText(Path.Combine(Root, "data", "content.txt"), "content");
            File.WriteAllText(Path.Combine(Root, "file.txt"), "text");
            // Creating watched/sub also creates watched itself, which has no call of its own.
            Directory.CreateDirectory(Path.Combine(Watched, "sub"));
            File.WriteAllText(Path.Combine(Watched, "plain.txt"), "plain");
            // The targets are written before the links, so no link dangles. Watched gets a folder
            // link, a file link, and a link one level down in sub that points back to data.
            Link(Path.Combine(Watched, "dirlink"), DataFolder);
            Link(Path.Combine(Watched, "filelink"), TargetFile);
            Link(Path.Combine(Watched, "sub", "deep"), DataFolder);

            // The handler is subscribed before the classes are built, so every message they raise
            // lands in Messages.
            Log.LogMessage += (sender, e) => Messages.Add(e);
            SafeNativeMethodsWrapper nativeMethods = new SafeNativeMethodsWrapper();
            SymlinkJunctionPoint = new SymlinkJunctionPoint(nativeMethods, Log);
            PathAccessControl = new PathAccessControl(Log, new FileSystemSecurityWrapper(), nativeMethods);
        }

        public string Root { get; }

        public string Watched => Path.Combine(Root, "watched");

        public string DataFolder => Path.Combine(Root, "data");

        public string TargetFile => Path.Combine(Root, "file.txt");

        public LogPathIntegrityMessage Log { get; } = new LogPathIntegrityMessage();

        public List<LogMessageEventArgs> Messages { get; } = new List<LogMessageEventArgs>();

        public SymlinkJunctionPoint SymlinkJunctionPoint { get; }

        public PathAccessControl PathAccessControl { get; }

        public static bool IsLink(string path)
        {
            // Symbolic links show up with the ReparsePoint attribute, which lets a test see
            // whether an entry is still a link after replacement.
            return File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
        }

        /// <summary>
        /// Asserts that the link targets kept their content
        /// </summary>
        public void AssertTargetsUntouched()
        {
            // These values match the texts written in the constructor. A mismatch means that
            // handling a link changed or removed what it pointed to.
            Xunit.Assert.Equal("content", File.ReadAllText(Path.Combine(DataFolder, "content.txt")));
            Xunit.Assert.Equal("text", File.ReadAllText(TargetFile));
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        public static void Link(string linkPath, string target)
        {
            // libc symlink takes the target first and the new link second, and returns 0 on
            // success. With SetLastError set, the errno is read through GetLastWin32Error.
            if (symlink(target, linkPath) != 0)
            {
                throw new IOException("symlink failed: " + Marshal.GetLastWin32Error());
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int symlink(string target, string linkPath);
    }
}
