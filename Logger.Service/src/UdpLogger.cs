using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Lantedor.LicensePlateManagement.Logger
{
    /// <summary>
    /// Class that listen for a UDP specific address and port
    /// </summary>
    public class UdpLogger
    {
        #region Variables
        public const string ModuleName = "UDP Logger";

        private readonly ILogger m_logger;

        private UdpClient m_udpListener;

        private bool m_disposed;

        public int Port
        {
            get { return ((IPEndPoint)m_udpListener.Client.LocalEndPoint).Port; }
        }
        #endregion

        #region Events
        public event EventHandler LogEntryReceived;
        #endregion

        #region Constructor
        /// <summary>
        /// Create the UDP listener on a specified address and port
        /// </summary>
        /// <param name="loggerService">Logger service to call</param>
        /// <param name="endPoint">Address and port to bind to</param>
        public UdpLogger(ILogger loggerService, IPEndPoint endPoint)
        {
            m_logger = loggerService;

            m_udpListener = new UdpClient(endPoint);
            m_udpListener.BeginReceive(OnDataReceived, null);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// UDP callback
        /// Called when we received datagram to log
        /// </summary>
        /// <param name="result">Result of the async operation</param>
        private void OnDataReceived(IAsyncResult result)
        {
            IPEndPoint endPoint = null;

            try
            {
                if (m_disposed || m_udpListener == null || result == null)
                {
                    return;
                }
                
                // Call EndReceive to retrieve what we just received
                var data = m_udpListener.EndReceive(result, ref endPoint);

                if (data != null)
                {
                    LogEntry entry;
                    try
                    {
                        // First, assume the string sent are serialized LogEntry
                        entry = LogEntry.Deserialize(data);
                    }
                    catch (Exception)
                    {
                        // First failure, try to deserialize with XmlLogEntry serializer
                        // (backward compatibility to XmlLogEntry)
                        try
                        {
                            var xmlString = Encoding.UTF8.GetString(data);
                            var xmlEntry = XmlLogEntry.Deserialize(xmlString);
                            entry = Convert(xmlEntry);
                        }
                        catch (Exception)
                        {
                            // Second failure, trying to deserialize with XmlLogEntry serializer failed
                            // Log the received string and make sure we receive the right type of messages
                            var xmlString = Encoding.UTF8.GetString(data);
                            entry = new LogEntry
                            {
                                Message = "COULD NOT DESERIALIZE RECEIVED MESSAGE (expecting a JSON or XML format)",
                                Severity = SeverityLevels.Error,
                                Source = ModuleName,
                                ExceptionText = xmlString,
                                EnableSourceOnRegistration = true
                            };
                        }
                    }

                    // Second, use the received LogEntry to log the information locally
                    if (entry != null)
                    {
                        var severity = entry.Severity;
                        if (severity.Equals(SeverityLevels.Reset))
                        {
                            m_logger.Reset();
                        }
                        else if (severity != SeverityLevels.None && !string.IsNullOrEmpty(entry.Source) && !string.IsNullOrEmpty(entry.Message))
                        {
                            var log = new LogEntry(severity, entry.Source, entry.Message)
                            {
                                ExceptionText = entry.ExceptionText,
                                EnableSourceOnRegistration = entry.EnableSourceOnRegistration
                            };

                            // Log received data
                            m_logger.InsertLog(log);
                        }
                    }
                }
            }
            catch (System.IO.IOException)
            {
                // If this occur, it most probably mean the UdpClient was disposed
                // It can easily happen during shutdown
                return;
            }
            catch (Exception ex)
            {
                // Unknown exception, log it just in case
                m_logger.InsertLog(new LogEntry(SeverityLevels.Debug, ModuleName, "Received wrong data.") { Exception = ex });
            }
            finally
            {
                if (LogEntryReceived != null)
                {
                    LogEntryReceived.Invoke(this, EventArgs.Empty);
                }

                var listener = m_udpListener;
                if (listener != null)
                {
                    // Listen for next datagram; Dispose may close the listener meanwhile, which
                    // would otherwise end the process from this thread pool callback.
                    try
                    {
                        listener.BeginReceive(OnDataReceived, null);
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Convert a XmlLogEntry to a LogEntry 
        /// </summary>
        private LogEntry Convert(XmlLogEntry entry)
        {
            SeverityLevels severity;
            switch (entry.Severity.Trim().ToLower())
            {
                case "debug":
                    severity = SeverityLevels.Debug;
                    break;
                case "information":
                    severity = SeverityLevels.Information;
                    break;
                case "warning":
                    severity = SeverityLevels.Warning;
                    break;
                case "error":
                    severity = SeverityLevels.Error;
                    break;
                case "performance":
                    severity = SeverityLevels.Performance;
                    break;
                default:
                    severity = SeverityLevels.None;
                    break;
            }

            return new LogEntry
            {
                Message = entry.Message,
                Source = entry.Source,
                Severity = severity,
                Exception = entry.ExceptionText != null ? new Exception(entry.ExceptionText) : null
            };
        }
        #endregion

        #region Dispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    if (m_udpListener != null)
                    {
                        m_udpListener.Close();
                    }

                    m_udpListener = null;
                }

                m_disposed = true;
            }
        } 
        #endregion
    }
}
