/*
 * Sends one read through the read translators of the currently connected client collection and
 * reduces the outcome to a boolean. A failed response and any exception are logged and yield
 * false; nothing is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger;
using Lantedor.LicensePlateManagement.Protocol.Client.Logger.Interfaces;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    internal class ReadWorkflow
    {
        private readonly ILogger m_logger;
        private readonly ILpmProtocolClients m_protocolClients;
        private readonly LpmClientConfiguration m_lpmClientConfiguration;
        public ReadWorkflow(ILpmProtocolClients protocolClients, LpmClientConfiguration configuration)
        {
            Guard.CheckForNullArgument(protocolClients, nameof(protocolClients));
            Guard.CheckForNullArgument(configuration, nameof(configuration));
            m_logger = LoggerFactory.CreateLogger(this, configuration.UnitId);
            m_lpmClientConfiguration = configuration;
            m_protocolClients = protocolClients;
        }

        public async Task<bool> SendAsync(ReadInfo readInfo)
        {
            Guard.CheckForNullArgument(readInfo, nameof(readInfo));

            // Captured before the try so both catch blocks can log it.
            Guid readId = readInfo.ReadId;
            try
            {
                // If no collection has been connected yet, this is null, and the
                // NullReferenceException from the next line falls to the general catch, returning
                // false.
                var clients = m_protocolClients.ConnectedClient;
                var readClient = clients.ReadTranslators;
                var unitGuid = m_lpmClientConfiguration.UnitId;
                // Stamped on the caller's object just before posting, so it stays set even if the
                // send then fails.
                readInfo.ReadSentTimeStampUtc = DateTime.UtcNow;
                // The request carries a Priority header with the single value "2".
                var priorityHeader = new List<string> { 2.ToString() };
                var headers = new Dictionary<string, List<string>> { { "Priority", priorityHeader } };
                ReadResponse readResponse = await readClient.PostReadAsync(unitGuid, readInfo,headers);
                if (readResponse.Failed)
                {
                    m_logger.TraceEvent(LoggerEvent.Error, $"The following error occurred and the read {readId} was unable to be sent: {readResponse.ErrorMessage}.");
                    return false;
                }
                return true;
            }
            catch (ObjectDisposedException)
            {
                // Logged only as a warning; UpdateClients disposes replaced collections, and
                // ConnectedClient is read here without any lock.
                m_logger.TraceEvent(LoggerEvent.Warning, $"An object was disposed during while processing the following read: {readId}.");
            }
            catch (Exception ex)
            {
                m_logger.TraceEvent(LoggerEvent.Error, $"The following exception occurred while read {readId} was being sent: {ex}.");
            }
            return false;
        }
    }
}
