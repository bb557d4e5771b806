/*
 * Maps web paths to request handlers found by reflection and sends each incoming request to the
 * matching one. On construction, every attributed type is created with the shared command handler.
 * It is stored under its trimmed, lowercased path and registered with the server to call back into
 * OnRequest. Log messages from the handlers and from request logging all leave through the single
 * LogEvent. The time of the last request is kept for callers to read.
 */
using Lantedor.UnitSimulator.Common;
using Lantedor.UnitSimulator.Common.Http;
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;

namespace Lantedor.UnitSimulator.Http.Base
{
    internal class CgiManager : IDisposable
    {
        private readonly Dictionary<string, ICgi> m_cgis = new Dictionary<string, ICgi>();
        private readonly ICommandHandler m_commandHandler;
        private readonly Common.Http.HttpServer m_httpServer;
        private bool m_isDisposed;
        private DateTime m_lastRequestTime;

        public event EventHandler<LogArgument> LogEvent;

        public CgiManager(ICommandHandler commandHandler, Common.Http.HttpServer httpServer)
        {
            m_commandHandler = commandHandler;
            m_httpServer = httpServer;
            BuildCgis();
            // Until the first request arrives, GetLastRequestTime reports a moment five minutes
            // before construction.
            m_lastRequestTime = DateTime.Now - new TimeSpan(0, 5, 0); // Set the date in the past by default
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The flag makes repeated calls do nothing; handler unsubscription only happens on the
        /// explicit Dispose path.
        /// </summary>
        private void Dispose(bool isDisposing)
        {
            if (!m_isDisposed)
            {
                if (isDisposing)
                {
                    foreach (CgiBase cgi in m_cgis.Values)
                    {
                        cgi.LogEvent -= LogEventEventHandler;
                    }
                    m_cgis.Clear();
                }

                m_isDisposed = true;
            }
        }

        public void OnRequest(HttpContext context)
        {
            // Logging and the timestamp update come before the lookup, so requests to unknown
            // paths are still logged and counted as activity.
            Log(context);

            m_lastRequestTime = DateTime.Now;

            // Normalised the same way as the keys in BuildCgis, so "/Status.CGI " matches a
            // handler registered as "/status.cgi".
            string path = context.Request.Url.AbsolutePath.Trim().ToLower();
            if (!m_cgis.TryGetValue(path, out var cgi))
            {
                throw new HttpListenerException((int) HttpStatusCode.NotFound, "The requested CGI was not found.");
            }
            cgi.HandleRequest(context);
        }

        private void LogEventEventHandler(object sender, LogArgument e)
        {
            OnLogEvent(sender, e);
        }

        private void OnLogEvent(object sender, LogArgument e)
        {
            // Copying to a local keeps the null check and the call on the same delegate even if a
            // subscriber detaches in between.
            var logEvent = LogEvent;
            logEvent?.Invoke(sender, e);
        }

        public DateTime GetLastRequestTime()
        {
            return m_lastRequestTime;
        }

        #region Private

        /// <summary>
        /// Finds all CGI classes in this assembly and adds
        /// them to the dictionary.
        /// </summary>
        private void BuildCgis()
        {
            Assembly asm = GetType().Assembly;
            var types = asm.GetTypes();
            foreach (var type in types)
            {
                // Only the first matching attribute is used; its path becomes both the dictionary
                // key and the server route.
                var attributes = type.GetCustomAttributes(typeof (CgiAttribute), true);
                if(attributes == null || attributes.Length == 0)
                {
                    continue;
                }
                var attribute = attributes[0] as CgiAttribute;
                if (attribute != null)
                {
                    // The type must derive from CgiBase and have a constructor taking the command
                    // handler, otherwise creation or the cast throws; a repeated path makes Add
                    // throw.
                    var cgi = (CgiBase) Activator.CreateInstance(type, m_commandHandler);
                    cgi.LogEvent += LogEventEventHandler;
                    m_cgis.Add(attribute.Path.Trim().ToLower(), cgi);
                    m_httpServer.HandleHttpRequest(attribute.Path.Trim().ToLower(), OnRequest);
                }
            }
        }

        /// <summary>
        /// Outputs description of the HTTP request to the log window.
        /// </summary>
        /// <param name="context">
        /// Current <see cref="HttpContext"/> being manipulated
        /// </param>
        private void Log(HttpContext context)
        {
            // The message pairs the remote client address with the local port the request arrived
            // on.
            string log =
                $"C->S ({context.Request.ReceivedFrom.Address}:{context.Request.ReceivedOn.Port}):\r\n " +
                $"{context.Request.Method} {context.Request.Url.AbsolutePath}";

            Log(log, LogArgumentSeverity.Information);
        }

        private void Log(string log, LogArgumentSeverity severity)
        {
            OnLogEvent(this, new LogArgument(log, severity));
        }

        #endregion
    }

    #region Attribute

    /// <summary>
    /// Attribute used to identify CGI classes
    /// Classes that implement <see cref="ICgi"/> and use
    /// this attribute are found and loaded automatically.
    /// </summary>
    public class CgiAttribute : Attribute
    {
        /// <summary>
        /// Stored as written; the manager trims and lowercases it, so matching ignores case and
        /// surrounding spaces.
        /// </summary>
        public string Path { get; private set; }

        public CgiAttribute(string path)
        {
            Path = path;
        }

    }

    #endregion
}
