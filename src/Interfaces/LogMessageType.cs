namespace Torritix.TrustedDevice.PathIntegrity.Interfaces
{
    /// <summary>
    /// Kind of a message raised through <see cref="ILogPathIntegrityMessage"/>
    /// </summary>
    public enum LogMessageType
    {
        /// <summary>
        /// Information only
        /// </summary>
        Info,

        /// <summary>
        /// Something went wrong but the operation goes on
        /// </summary>
        Warning,

        /// <summary>
        /// The operation failed
        /// </summary>
        Error,

        /// <summary>
        /// An exception was caught, it is handed on with the message
        /// </summary>
        Exception
    }
}
