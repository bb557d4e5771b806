/*
 * Forwards update progress to the remote side through the proxy. Each report method first records
 * the event on the target context and then sends the context's LastNotificationSent, so what the
 * peer receives matches what the context recorded. Ping sends a fresh ping notification and does
 * not touch the context. Transcript is only stored and exposed for callers.
 */
using System;
using Lantedor.Updater.Handlers.Net;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Messaging.Service;

namespace Lantedor.Updater.Handlers.Diagnostics
{
    internal sealed class ProgressReport : IProgressReport
    {
        private readonly IProxy m_proxy;

        private readonly TargetContext m_targetContext;

        /// <summary>
        /// All three dependencies are required: a null argument throws ArgumentNullException before
        /// any field is assigned.
        /// </summary>
        public ProgressReport(TargetContext targetContext, IProxy proxy, Transcript transcript)
        {
            if (targetContext == null) throw new ArgumentNullException("targetContext", "The target context has not been specified.");
            if (proxy == null) throw new ArgumentNullException("proxy", "The proxy has not been specified.");
            if (transcript == null) throw new ArgumentNullException("transcript", "The transcript has not been specified.");

            Transcript = transcript;
            m_targetContext = targetContext;
            m_proxy = proxy;
        }

        public Transcript Transcript { get; private set; }

        public void Ping()
        {
            m_proxy.Send(new UpdatePingNotification());
        }

        /// <summary>
        /// The order matters because the proxy sends whatever LastNotificationSent holds after the
        /// context call; swapping the two lines would resend the previous notification. Here
        /// success defaults to null, while the other report methods require the caller to pass it.
        /// </summary>
        public void ReportFileCopy(string fileName, UInt32 totalNumberOfFiles, UInt32 numberOfFiles, Boolean? success = null)
        {
            m_targetContext.ReportFileCopy(fileName, totalNumberOfFiles, numberOfFiles, success);
            m_proxy.Send(m_targetContext.LastNotificationSent);
        }

        public void ReportFileRevert(string fileName, UInt32 totalNumberOfFiles, UInt32 numberOfFiles, Boolean? success)
        {
            m_targetContext.ReportFileRevert(fileName, totalNumberOfFiles, numberOfFiles, success);
            m_proxy.Send(m_targetContext.LastNotificationSent);
        }

        public void ReportServiceStart(string serviceName, Boolean? success, TimeSpan timeout)
        {
            m_targetContext.ReportServiceStart(serviceName, success, timeout);
            m_proxy.Send(m_targetContext.LastNotificationSent);
        }

        public void ReportServiceStop(string serviceName, Boolean? success, TimeSpan timeout)
        {
            m_targetContext.ReportServiceStop(serviceName, success, timeout);
            m_proxy.Send(m_targetContext.LastNotificationSent);
        }

        public void ReportWaitForGreetings(string applicationName, Boolean? success, TimeSpan timeout)
        {
            m_targetContext.ReportWaitForGreetings(applicationName, success, timeout);
            m_proxy.Send(m_targetContext.LastNotificationSent);
        }
    }
}
