using System;
using System.Diagnostics.CodeAnalysis;
using Torritix.TrustedDevice.PathIntegrity.Interfaces;

namespace Torritix.TrustedDevice.PathIntegrity.DataObjects
{
    /// <summary>
    /// this class is responsible to handle the communication for log/error/warning notifications
    /// events occurring in this respective library
    /// </summary>
    [ExcludeFromCodeCoverage]
    public class LogPathIntegrityMessage : ILogPathIntegrityMessage
    {
        /// <summary>
        /// LogMessage notification definition
        /// </summary>
        public event EventHandler<LogMessageEventArgs> LogMessage;

        /// <summary>
        /// This notifies message subscribers, in this case the plugins with the provided
        /// <paramref name="message"/>, <paramref name="messageType"/> and <paramref name="ex"/>
        /// exception
        /// </summary>
        /// <param name="message">message to display</param>
        /// <param name="messageType">message type Info/Error/Warning</param>
        /// <param name="ex">Exception raised otherwise null</param>
        public void NotifyLogMessage(
            string message, 
            Interfaces.LogMessageType messageType, 
            Exception ex = default)
        {
            LogMessageEventArgs e = new LogMessageEventArgs(
                message, 
                messageType, 
                ex);

            // If no subscriber is attached, nothing is raised and the message is lost.
            LogMessage?.Invoke(this, e);
        }
    }

    /// <summary>
    /// This class return communication between  pathIntegrity library 
    /// and plugin 
    /// </summary>
    public class LogMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Public Message model to display
        /// </summary>
        public string Message { get; }

        /// <summary>
        /// Public message type containing kind of message
        /// info, error, warning
        /// </summary>
        public Interfaces.LogMessageType MessageType { get; }

        /// <summary>
        /// Public exception info to be assigned if any
        /// </summary>
        public Exception ExceptionInfo { get; }

        /// <summary>
        /// Overloaded constructor for 
        /// public event log
        /// </summary>
        /// <param name="message">message to display</param>
        /// <param name="messageType">message type</param>
        /// <param name="exceptionInfo">if exception occurred</param>
        public LogMessageEventArgs(
            string message,
            Interfaces.LogMessageType messageType,
            Exception exceptionInfo)
        {
            Message = message;
            MessageType = messageType;
            ExceptionInfo = exceptionInfo;
        }
    }
}
