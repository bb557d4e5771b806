/*
 * The updater's client of the application's callback service (IApplicationService, hosted by the
 * application with ApplicationServiceHostBuilder): tells the application about update results,
 * available updates and host connectivity, and raises UpdateAccepted / UpdateRejected when the
 * application (its user) asks to apply or roll back an update.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;
using Lantedor.Updater.Shared;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Diagnostics;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Services;

namespace Lantedor.Updater.Handlers.Net
{
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
    internal sealed class ApplicationServiceClient : IApplicationServiceCallback, IDisposable
    {
        private readonly object m_syncRoot = new object();
        private DuplexChannelFactory<IApplicationService> m_channelFactory;
        private IApplicationService m_channel;

        public event EventHandler<UpdateActionEventArgs> UpdateAccepted;

        public event EventHandler<UpdateActionEventArgs> UpdateRejected;

        public void ApplyUpdate(Guid contextId, IEnumerable<Host> clients)
        {
            var updateAccepted = UpdateAccepted;
            if (updateAccepted != null)
            {
                updateAccepted(this, new UpdateActionEventArgs(contextId, clients.ToList(), default(ApplicationType)));
            }
        }

        /// <summary>
        /// Opens the channel to the application's service (the end point of the application's id).
        /// </summary>
        public void Connect(Host host, Guid applicationId)
        {
            lock (m_syncRoot)
            {
                CloseChannel();
                var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var address = new EndpointAddress(ApplicationServiceHostBuilder.BuildEndPoint(applicationId, configuration));
                Logger.Instance.WriteInfo(TraceSourceType.Application, string.Format("Connecting to the application service of {0} at {1}.", host, address.Uri));
                try
                {
                    m_channelFactory = new DuplexChannelFactory<IApplicationService>(new InstanceContext(this), ApplicationServiceHostBuilder.BuildBinding(configuration), address);
                    m_channel = m_channelFactory.CreateChannel();
                }
                catch (Exception e)
                {
                    // The application is told nothing until it can be reached (see Call).
                    Logger.Instance.WriteError(TraceSourceType.Application, "Unable to reach the application service: " + e.Message);
                    CloseChannel();
                }
            }
        }

        public void Dispose()
        {
            lock (m_syncRoot)
            {
                CloseChannel();
            }
        }

        public void NotifyHostConnectivity(Host host, bool connected)
        {
            Call(channel => channel.NotifyHostConnectivity(host, connected));
        }

        public void NotifyUpdateAvailability(Update update)
        {
            Call(channel => channel.NotifyUpdateAvailability(update));
        }

        public void NotifyUpdateResult(IEnumerable<TargetContext> targetContexts)
        {
            Call(channel => channel.NotifyUpdateResult(targetContexts.ToList()));
        }

        public void RollbackUpdate(IEnumerable<Host> hosts, ApplicationType applicationType)
        {
            var updateRejected = UpdateRejected;
            if (updateRejected != null)
            {
                updateRejected(this, new UpdateActionEventArgs(Guid.Empty, hosts.ToList(), applicationType));
            }
        }

        private void Call(Action<IApplicationService> call)
        {
            IApplicationService channel;
            lock (m_syncRoot)
            {
                channel = m_channel;
            }

            if (channel == null)
            {
                Logger.Instance.WriteWarning(TraceSourceType.Application, "The application service is not connected.");
                return;
            }

            try
            {
                call(channel);
            }
            catch (CommunicationException e)
            {
                Logger.Instance.WriteError(TraceSourceType.Application, "Unable to reach the application service: " + e.Message);
            }
            catch (TimeoutException e)
            {
                Logger.Instance.WriteError(TraceSourceType.Application, "Unable to reach the application service: " + e.Message);
            }
        }

        private void CloseChannel()
        {
            if (m_channelFactory == null)
            {
                return;
            }

            try
            {
                if (m_channel != null)
                {
                    ((ICommunicationObject)m_channel).Abort();
                }

                m_channelFactory.Abort();
            }
            catch (Exception)
            {
            }

            m_channel = null;
            m_channelFactory = null;
        }
    }
}
