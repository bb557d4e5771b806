using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

namespace Lantedor.LicensePlateManagement.Logger
{
    [AuthorizeAttribute]
    public class LogHub : Hub
    {
        private readonly ILogger m_logger;
        private static int s_count;
        private static IHubContext _context;

        public LogHub(ILogger logger)
        {
            m_logger = logger;
        }

        public static void Send(LogEntry entry)
        {
            if(s_count > 0)
                HubContext.Clients.All.addEntry(entry);
        }

        /// <summary>
        /// A client can request the list of source names.
        /// </summary>
        /// <returns></returns>
        public Collection<Source> GetSources()
        {
            return m_logger.GetSources();
        }

        /// <summary>
        /// A client can request a list of log entries according to search criterias.
        /// This method can be useful when a client first connects to the hub.
        /// </summary>
        /// <returns></returns>
        public async Task<Collection<LogEntry>> GetLogEntries(SearchCriteria searchCriteria)
        {
            return await m_logger.SelectAsync(searchCriteria);
        }

        public async Task<string> GetXMLLogEntries(SearchCriteria searchCriteria)
        {
            var logEntries = await m_logger.SelectAsync(searchCriteria);
            using (var sw = new StringWriter())
            {
                var xmlSerializer = new XmlSerializer(logEntries.GetType());
                xmlSerializer.Serialize(sw, logEntries);
                return sw.ToString();
            }
        }

        /// <summary>
        /// A client can activate a source.
        /// </summary>
        /// <param name="sourceName">The source name.</param>
        /// <returns></returns>
        public bool EnableSource(string sourceName)
        {
            m_logger.UpdateSource(sourceName, System.TimeSpan.MaxValue);
            return true;
        }

        /// <summary>
        /// A client can disable a source.
        /// </summary>
        /// <param name="sourceName">The source name.</param>
        /// <returns></returns>
        public bool DisableSource(string sourceName)
        {
            m_logger.UpdateSource(sourceName, System.TimeSpan.Zero);
            return true;
        }

        /// <summary>
        /// Called when a new connection is made to the LogHub.
        /// </summary>
        /// <returns></returns>
        public override Task OnConnected()
        {
            System.Threading.Interlocked.Increment(ref s_count);
            System.Console.WriteLine($"OnConnected");

            return base.OnConnected();
        }

        /// <summary>
        /// Called when a connection disconnects from the LogHub.
        /// </summary>
        /// <returns></returns>
        public override Task OnDisconnected(bool stopCalled)
        {
            var count = System.Threading.Interlocked.Decrement(ref s_count);
            if (count < 0) System.Threading.Interlocked.Increment(ref s_count);
            return base.OnDisconnected(stopCalled);

        }

        /// <summary>
        /// Called when a connection reconnects to the LogHub
        /// after timing out.
        /// </summary>
        /// <returns></returns>
        public override Task OnReconnected()
        {
            System.Threading.Interlocked.CompareExchange(ref s_count, 1, 0);
            return base.OnReconnected();
        }

        #region SignalR - Static members hack

        public static IHubContext HubContext => _context ?? (_context = GlobalHost.ConnectionManager.GetHubContext<LogHub>());

        #endregion SignalR - Static members hack
    }
}
