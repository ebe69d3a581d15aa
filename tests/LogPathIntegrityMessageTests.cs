/*
 * Checks that NotifyLogMessage raises LogMessage with the given text, the given message type and
 * the very same exception object, not an equal one.
 */
using System;
using Torritix.TrustedDevice.PathIntegrity.DataObjects;
using Torritix.TrustedDevice.PathIntegrity.Interfaces;
using Xunit;

namespace Torritix.TrustedDevice.PathIntegrity.Tests
{
    public class LogPathIntegrityMessageTests
    {
        [Fact]
        public void NotifyLogMessageRaisesLogMessageWithMessageTypeAndException()
        {
            LogPathIntegrityMessage log = new LogPathIntegrityMessage();
            LogMessageEventArgs raised = null;
            // The handler keeps the event arguments for the assertions. If no event is raised,
            // raised stays null and the first assertion throws.
            log.LogMessage += (sender, e) => raised = e;
            Exception exception = new InvalidOperationException();

            log.NotifyLogMessage("message", LogMessageType.Warning, exception);

            Assert.Equal("message", raised.Message);
            Assert.Equal(LogMessageType.Warning, raised.MessageType);
            Assert.Same(exception, raised.ExceptionInfo);
        }
    }
}
