namespace Torritix.TrustedDevice.PathIntegrity.Interfaces
{
    /// <summary>
    /// Result of a path integrity validation
    /// </summary>
    public enum PathIntegrityReturn
    {
        /// <summary>
        /// The path is free of symlinks and junctions and has the required owner and rules
        /// </summary>
        Success,

        /// <summary>
        /// The path integrity could not be ensured
        /// </summary>
        Failed
    }
}
