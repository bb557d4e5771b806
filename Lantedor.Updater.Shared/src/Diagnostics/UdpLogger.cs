/*
 * Sends every log entry as a serialized datagram to a listener on the loopback address, then also
 * passes it to the base logger. Each Write method calls SendLog inside a try block with the base
 * call in finally, so the base logger always receives the entry. SendLog swallows its own
 * failures, so a missing listener or a socket error never reaches the caller.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Communication.Services;

namespace Lantedor.Updater.Shared.Diagnostics
{
    public sealed class UdpLogger : LoggerBase
    {
        /// <summary>
        /// The listener port on the loopback address, so entries never leave this machine.
        /// </summary>
        public static readonly int UdpServerPort = 5050;
        private const string SourceName = "Updater Service";

        /// <summary>
        /// Appends a string to the debug log.
        /// </summary>
        public override void WriteDebug(string message)
        {
            try
            {
                SendLog(message, SeverityLevels.Debug, String.Empty);
            }
            finally
            {
                base.WriteDebug(message);
            }
        }

        /// <summary>
        /// Appends an exception to the error log.
        /// </summary>
        public override void WriteError(Exception exception)
        {
            try
            {
                // The full text from PrivateWriteError goes into ExceptionText, while the Message
                // field carries only exception.Message.
                string exceptionMsg = PrivateWriteError(exception);
                SendLog(exception.Message, SeverityLevels.Error, exceptionMsg);
            }
            finally
            {
                base.WriteError(exception);
            }
        }

        /// <summary>
        /// Appends a string to the error log.
        /// </summary>
        public override void WriteError(string message)
        {
            try
            {
                SendLog(message, SeverityLevels.Error, String.Empty);
            }
            finally
            {
                base.WriteError(message);
            }
        }

        /// <summary>
        /// Appends a string to the info log.
        /// </summary>
        public override void WriteInfo(string message)
        {
            try
            {
                SendLog(message, SeverityLevels.Information, String.Empty);
            }
            finally
            {
                base.WriteInfo(message);
            }
        }

        /// <summary>
        /// Appends a string to the warning log.
        /// </summary>
        public override void WriteWarning(string message)
        {
            try
            {
                SendLog(message, SeverityLevels.Warning, String.Empty);
            }
            finally
            {
                base.WriteWarning(message);
            }
        }

        /// <summary>
        /// Opens a new client for each entry. UDP needs no connection, so the send does not wait
        /// for a listener to accept it.
        /// </summary>
        private static void SendLog(string message, SeverityLevels severity, string exceptionMsg)
        {
            // Any failure here, including serialization, is dropped so that logging can never
            // break the caller.
            try
            {
                var log = new LogEntry
                          {
                              Source = SourceName,
                              Message = message,
                              Severity = severity,
                              ExceptionText = exceptionMsg
                          };
                var buffer = log.Serialize();

                var udp = new UdpClient();
                try
                {
                    udp.Send(buffer, buffer.Length, new IPEndPoint(IPAddress.Loopback, UdpServerPort));
                }
                finally
                {
                    // Closed in finally, so the socket is released even when Send throws.
                    udp.Close();
                }
            }
            catch (Exception)
            {
                //Eat it.
            }
        }
    }
}
