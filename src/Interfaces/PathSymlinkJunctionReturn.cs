namespace Torritix.TrustedDevice.PathIntegrity.Interfaces
{
    /// <summary>
    /// Result of a symlink or junction check or replacement
    /// </summary>
    public enum PathSymlinkJunctionReturn
    {
        /// <summary>
        /// The path is an ordinary file or folder
        /// </summary>
        PathNormal,

        /// <summary>
        /// The path is a symlink or junction point
        /// </summary>
        PathSymlinkJunction,

        /// <summary>
        /// The path could not be checked or replaced
        /// </summary>
        SymLinkJunctionFailed
    }
}
