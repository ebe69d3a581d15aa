using System;
using System.Collections.Generic;

namespace Torritix.TrustedDevice.PathIntegrity.Interfaces
{
    /// <summary>
    /// Detects and replaces symlinks and junction points
    /// </summary>
    public interface ISymlinkJunctionPoint
    {
        /// <summary>
        /// Detects if the path provided is a symlink or junction point
        /// </summary>
        /// <param name="filePath">path to check</param>
        /// <param name="targetPath">target path of the symlink or junction point</param>
        /// <returns>returns PathSymlinkJunctionReturn</returns>
        PathSymlinkJunctionReturn IsPathSymlinkJunctionPoint(string filePath, ref string targetPath);

        /// <summary>
        /// Validates if the children of <paramref name="filePath"/> folder are symlinks or junctions
        /// </summary>
        /// <param name="filePath">folder to validate</param>
        /// <returns>returns PathSymlinkJunctionReturn</returns>
        PathSymlinkJunctionReturn IsChildPathSymlinkJunction(string filePath);

        /// <summary>
        /// Lists the parents of <paramref name="filePath"/> that are symlinks or junctions
        /// </summary>
        /// <param name="filePath">file path to check</param>
        /// <returns>List of the symlink/junction paths and their targets</returns>
        List<Tuple<string, string>> IsParentPathSymlinkJunction(string filePath);

        /// <summary>
        /// Replaces a file/directory symlink/junction by an empty file/directory
        /// </summary>
        /// <param name="filePath">filepath of bad symlink/junction</param>
        /// <returns>PathSymlinkJunctionReturn</returns>
        PathSymlinkJunctionReturn ReplaceSymlinkJunction(string filePath);

        /// <summary>
        /// Replaces symlinks/junctions found below the given directory
        /// </summary>
        /// <param name="filePath">directory whose entries are corrected</param>
        /// <returns>PathSymlinkJunctionReturn</returns>
        PathSymlinkJunctionReturn ReplaceChildSymlinkJunction(string filePath);
    }
}
