using Lantedor.Communication.Diagnostics;
using Lantedor.Communication.Dispatcher;
using Lantedor.Communication.Session;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace Lantedor.Communication.Dispatcher
{
    /// <summary>
    /// Filter for secure message - forces delivery for secure message sessions to endpoints
    /// </summary>
    internal class SecurityMessageFilter : MessageFilter
    {
        private readonly MessageFilter m_innerFilter;

        public SecurityMessageFilter(MessageFilter innerFilter)
        {
            m_innerFilter = innerFilter;
        }

        /// <summary>
        /// When overridden in a derived class, determines whether a supplied Message matches the filter conditions and can be processed.
        /// </summary>
        /// <param name="message">The Message being tested.</param>
        public override bool Match(Message message)
        {
            WcfSecurityLogManager.TraceInformation("SecurityMessageFilter Match called");
            int index = message.Headers.FindHeader("LantedorSecureSessionId", "http://secure-session.internal.example/");
            if (index >= 0)
            {
                return true;
            }

            return null != m_innerFilter && m_innerFilter.Match(message);
        }

        /// <summary>
        /// When overridden in a derived class, determines whether a supplied MessageBuffer matches the filter conditions and can be processed
        /// </summary>
        /// <param name="buffer">The MessageBuffer being tested.</param>
        public override bool Match(MessageBuffer buffer)
        {
            using (Message message = buffer.CreateMessage())
            {
                return Match(message);
            }
        }
    }
}
