using System;
using System.Configuration;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Logger.Internals;
using Microsoft.Owin.Hosting;

namespace Lantedor.LicensePlateManagement.Logger
{
    /// <summary>
    /// The LantedorLogger service: hosts the Logger over WCF (net.tcp, the address LogClient uses),
    /// the UDP listener on the loopback (Constants.UdpLoggerListeningPort) and the SignalR LogHub.
    /// The WCF address and the LogHub URL can be changed with the appSettings LoggerServiceUri and LogHubUrl.
    /// </summary>
    public class Service : ServiceBase
    {
        private const string DefaultLogHubUrl = "http://localhost:8090/";

        private readonly ILogger m_logger;
        private readonly ManualResetEvent m_stopped = new ManualResetEvent(false);
        private ServiceHost m_serviceHost;
        private UdpLogger m_udpLogger;
        private IDisposable m_webApp;

        public Service(ILogger logger)
        {
            ServiceName = "LantedorLogger";
            m_logger = logger;
        }

        public Task StartServiceAsync()
        {
            m_stopped.Reset();
            return Task.Run(() =>
            {
                Start("WCF host", () =>
                {
                    var uri = ConfigurationManager.AppSettings["LoggerServiceUri"] ?? "net.tcp://localhost/" + Constants.ServiceName;
                    var binding = new NetTcpBinding { MaxReceivedMessageSize = int.MaxValue, ReceiveTimeout = TimeSpan.MaxValue };
                    binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                    m_serviceHost = new ServiceHost(m_logger);
                    var endpoint = m_serviceHost.AddServiceEndpoint(typeof(ILogger), binding, uri);
                    foreach (var operation in endpoint.Contract.Operations)
                    {
                        var behavior = operation.Behaviors.Find<DataContractSerializerOperationBehavior>();
                        if (behavior != null)
                            behavior.MaxItemsInObjectGraph = int.MaxValue;
                    }
                    m_serviceHost.Open();
                });
                Start("UDP listener", () => m_udpLogger = new UdpLogger(m_logger, new IPEndPoint(IPAddress.Loopback, Constants.UdpLoggerListeningPort)));
                Start("LogHub", () => m_webApp = WebApp.Start<Startup>(ConfigurationManager.AppSettings["LogHubUrl"] ?? DefaultLogHubUrl));
            });
        }

        public void StopService()
        {
            Stop("LogHub", () => m_webApp?.Dispose());
            Stop("UDP listener", () => m_udpLogger?.Dispose());
            Stop("WCF host", () => m_serviceHost?.Close());
            m_webApp = null;
            m_udpLogger = null;
            m_serviceHost = null;
            m_stopped.Set();
        }

        public void WaitForExit()
        {
            m_stopped.WaitOne();
        }

        protected override void OnStart(string[] args)
        {
            StartServiceAsync();
        }

        protected override void OnStop()
        {
            StopService();
        }

        private void Start(string name, Action start)
        {
            try
            {
                start();
                Console.WriteLine("{0} started.", name);
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0} failed to start: {1}", name, ex.Message);
                m_logger.InsertLog(new LogEntry(SeverityLevels.Error, "Logger", name + " failed to start.") { Exception = ex });
            }
        }

        private static void Stop(string name, Action stop)
        {
            try
            {
                stop();
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0} failed to stop: {1}", name, ex.Message);
            }
        }
    }
}
