using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using Torritix.TrustedDevice.PathIntegrity.DataObjects;
using Torritix.TrustedDevice.PathIntegrity.Interfaces;

namespace Torritix.TrustedDevice.PathIntegrity.Example
{
    /// <summary>
    /// Keeps the integrity of a folder: links are replaced, then the owner and access rules are set
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs ValidateCorrectPathIntegrity on the folder and owner SID given on the command line
        /// </summary>
        /// <param name="args">folder and owner SID</param>
        /// <returns>0 on success</returns>
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: <folder> <owner SID, such as S-1-5-32-544>");
                return 2;
            }

            LogPathIntegrityMessage log = new LogPathIntegrityMessage();
            log.LogMessage += (sender, e) => Console.WriteLine(
                $"{e.MessageType}: {e.Message}" + (e.ExceptionInfo == null ? string.Empty : " " + e.ExceptionInfo.Message));

            SafeNativeMethodsWrapper nativeMethods = new SafeNativeMethodsWrapper();
            PathIntegrity pathIntegrity = new PathIntegrity(
                new SymlinkJunctionPoint(nativeMethods, log),
                new PathAccessControl(log, new FileSystemSecurityWrapper(), nativeMethods),
                log);

            SecurityIdentifier owner = new SecurityIdentifier(args[1]);
            HashSet<FileSystemAccessRule> rules = new HashSet<FileSystemAccessRule>
            {
                new FileSystemAccessRule(
                    owner,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow)
            };

            PathIntegrityReturn result = pathIntegrity.ValidateCorrectPathIntegrity(args[0], rules, owner);
            Console.WriteLine($"Result: {result}");
            return result == PathIntegrityReturn.Success ? 0 : 1;
        }
    }
}
