/*
 * Builds the WCF host for the application callback service and picks named pipes or TCP from the
 * application's configuration. BuildHost gets its address from BuildEndPoint and its transport
 * from BuildBinding. Both read the same configuration, so the address scheme and the binding
 * always agree. A pipe address is unique for each application Guid, while a TCP address depends
 * only on the configured port. Both bindings use no security, five-second open, send and close
 * timeouts, and the same message-size quotas.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using Lantedor.Updater.Shared.Communication.Services;
using Lantedor.Updater.Shared.Configuration;

namespace Lantedor.Updater.Shared.Services
{
    public sealed class ApplicationServiceHostBuilder
    {
        /// <summary>
        /// The placeholder takes the application Guid, so each application on the machine listens
        /// on its own pipe.
        /// </summary>
        private const string NetNamedPipeUri = "net.pipe://localhost/Application-{0}";
        /// <summary>
        /// The placeholder takes the configured port. The path is the same for every application,
        /// so two TCP hosts on one machine differ only by port.
        /// </summary>
        private const string NetTcpUri = "net.tcp://localhost:{0}/UpdaterServiceCallback";

        public static Binding BuildBinding(System.Configuration.Configuration appConfiguration)
        {
            if (ApplicationServiceConfiguration.IsUsingNamedPipe(appConfiguration))
            {
                return GetNamedPipeBinding();
            }

            return GetNetTcpBinding();
        }

        public static string BuildEndPoint(Guid applicationGuid, System.Configuration.Configuration appConfiguration)
        {
            if (ApplicationServiceConfiguration.IsUsingNamedPipe(appConfiguration))
            {
                return String.Format(NetNamedPipeUri, applicationGuid);
            }

            // The TCP address ignores the Guid and uses only the port read from configuration.
            var port = ApplicationServiceConfiguration.ReadPort(appConfiguration);
            return String.Format(NetTcpUri, port);
        }

        public static ServiceHost BuildHost(ApplicationService applicationService, System.Configuration.Configuration appConfiguration)
        {
            var uriString = BuildEndPoint(applicationService.Id, appConfiguration);
            // Passing the service instance rather than its type makes WCF send every call to this
            // one object.
            var host = new ServiceHost(applicationService, new Uri(uriString));
            // An empty relative address makes the endpoint listen at the base address itself.
            host.AddServiceEndpoint(typeof(IApplicationService), BuildBinding(appConfiguration), String.Empty);
            host.Description.Namespace = "http://www.lantedor.com/";
            return host;
        }

        private static Binding GetNamedPipeBinding()
        {
            // ReceiveTimeout at MaxValue keeps idle sessions from being closed. The size limit and
            // reader quotas are raised so that large messages can be read.
            var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
            {
                CloseTimeout = TimeSpan.FromSeconds(5),
                OpenTimeout = TimeSpan.FromSeconds(5),
                SendTimeout = TimeSpan.FromSeconds(5),
                ReceiveTimeout = TimeSpan.MaxValue,
                HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
                MaxReceivedMessageSize = 99999998L,
                ReaderQuotas = new XmlDictionaryReaderQuotas
                {
                    MaxArrayLength = 2097152,
                    MaxStringContentLength = 65536,
                    MaxBytesPerRead = 9000000,
                    MaxDepth = 96
                }
            };

            return binding;
        }

        private static Binding GetNetTcpBinding()
        {
            // These values mirror the pipe binding so behaviour does not change with the
            // transport, so edit both together.
            var binding = new NetTcpBinding(SecurityMode.None)
            {
                CloseTimeout = TimeSpan.FromSeconds(5),
                OpenTimeout = TimeSpan.FromSeconds(5),
                SendTimeout = TimeSpan.FromSeconds(5),
                ReceiveTimeout = TimeSpan.MaxValue,
                HostNameComparisonMode = HostNameComparisonMode.StrongWildcard,
                MaxReceivedMessageSize = 99999998L,
                ReaderQuotas = new XmlDictionaryReaderQuotas
                {
                    MaxArrayLength = 2097152,
                    MaxStringContentLength = 65536,
                    MaxBytesPerRead = 9000000,
                    MaxDepth = 96
                }
            };

            return binding;
        }
    }
}
