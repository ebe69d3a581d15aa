using System;

namespace Torritix.TrustedDevice.PathIntegrity.Interfaces
{
    /// <summary>
    /// Mechanisms to log information, warnings and errors of this library
    /// </summary>
    public interface ILogPathIntegrityMessage
    {
        /// <summary>
        /// Notifies message subscribers with the given message
        /// </summary>
        /// <param name="message">message to display</param>
        /// <param name="messageType">message type Info/Error/Warning/Exception</param>
        /// <param name="ex">Exception raised otherwise null</param>
        void NotifyLogMessage(string message, LogMessageType messageType, Exception ex = default);
    }
}
