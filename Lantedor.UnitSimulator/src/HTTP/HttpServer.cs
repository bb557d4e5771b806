using System;
using System.Diagnostics;
using System.Net;
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Common.Http;
using Lantedor.UnitSimulator.Http.Base;

namespace Lantedor.UnitSimulator.Http
{
    /// <summary>
    /// Provides a class that represents the HTTP server running on the simulator.
    /// </summary>
    public class HttpServer
    {
        private static readonly TimeSpan Timeout = new TimeSpan(0, 0, 75); // Driver should keep the socket open no more than a minute. Adding 25% since windows responsiveness is horrible...

        private readonly CgiManager m_cgiManager;
        private Lantedor.UnitSimulator.Common.Http.HttpServer m_httpServer;
        private int m_port;
        private Logger m_logger;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="commandHandler">The event manager.</param>
        /// <param name="logger">The logger to use</param>
        public HttpServer(ICommandHandler commandHandler, Logger logger = null)
        {
            m_logger = logger;
            m_httpServer = new Lantedor.UnitSimulator.Common.Http.HttpServer(m_logger);
            m_cgiManager = new CgiManager(commandHandler, m_httpServer);
            m_cgiManager.LogEvent += OnEventToLog;
        }

        /// <summary>
        /// Emits an event when requesting to log
        /// </summary>
        public event EventHandler<LogArgument> LogEvent;

        /// <summary>
        /// Emits an event when receiving an HTTP request
        /// </summary>
        public event EventHandler<EventArgs<HttpListenerRequest>> HttpRequest;

        private void OnEventToLog(object from, LogArgument args)
        {
            LogEvent?.Invoke(from, args);
        }

        /// <summary>
        /// Virtual method that raises the HttpServer.HttpRequest event.
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnHttpRequest(EventArgs<HttpListenerRequest> e)
        {
            HttpRequest?.Invoke(this, e);
        }

        /// <summary>
        /// Starts the server.
        /// </summary>
        /// <param name="port">The port number to listen on.</param>
        /// <param name="httpsSupported"></param>
        public void Start(int port, bool httpsSupported)
        {
            m_port = port;
            m_httpServer.Start(port, httpsSupported);
            Trace.TraceInformation("HTTP Server started on port {0}.", port);
        }

        /// <summary>
        /// Stop the server.
        /// </summary>
        public void Stop()
        {
            m_httpServer.Stop();
            Trace.TraceInformation("HTTP Server stopped on port {0}.", m_port);
        }

        public bool IsStillConnected()
        {
            return (DateTime.Now - m_cgiManager.GetLastRequestTime()) < Timeout;
        }

        public DateTime GetLastRequestTime()
        {
            return m_cgiManager.GetLastRequestTime();
        }

        public Lantedor.UnitSimulator.Common.Http.HttpServer GetUnderlyingServer()
        {
            return m_httpServer;
        }
    }
}
