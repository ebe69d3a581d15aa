namespace Torritix.TrustedDevice.PathIntegrity.Interfaces
{
    /// <summary>
    /// Result of an access control verification or replacement
    /// </summary>
    public enum PathAccessControlReturn
    {
        /// <summary>
        /// Owner and rules are the required ones
        /// </summary>
        Valid,

        /// <summary>
        /// Owner or rules differ from the required ones
        /// </summary>
        Invalid,

        /// <summary>
        /// Owner and rules have been replaced by the required ones
        /// </summary>
        Replaced,

        /// <summary>
        /// The access control could not be read or written
        /// </summary>
        Failed
    }
}
