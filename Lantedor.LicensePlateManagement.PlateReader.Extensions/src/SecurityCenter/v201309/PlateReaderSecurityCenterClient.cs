/*
 * Relays license plate reads from one plate reader unit to a Security Center server through a
 * service proxy, and falls back to a store-and-forward store whenever a read cannot be delivered.
 * Callers put connect, disconnect and read messages on the base class's asynchronous queue, and
 * ProcessAsync later hands each one to a handler that calls the server. Reads go to
 * PersistReadData instead when the client is disconnected, when the PlateEvent watch item is
 * absent, or when the server has flagged its database as down or communication as denied.
 * LoadPersisted pulls stored reads back in small batches on a background task and queues them
 * again. Their ids are kept in a shared, locked list so that a successful send deletes the stored
 * copy.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.SecurityCenter.v201309
{
    using Sharp.Common.Objects;
    using QualaZo.LPR.Interface;
    using Sharp.Common.Objects.Database.Interface;
    using LpmServices.GeneratedProxy;
    using Sharp.Common.Objects.PlateReader.Interface;
    using PlateReader.Extensions.Common.Proxy;
    using Sharp.Common.Utilities.Networking;
    using Sharp.Common.Utilities.Xml;
    using Logger;
    using System;
    using System.Collections.Generic;
    using Sharp.Common.Utilities.Async;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using System.Net.Sockets;

    public class PlateReaderSecurityCenterClient : SecurityCenterClientBase
    {
        public delegate PlateReaderSecurityCenterClient Factory(SecurityCenterProxy proxy, string serialNumber);

        /// <summary>
        /// Serial number stamped on each read that LoadPersistedReads rebuilds from the store; live
        /// reads keep the serial they arrived with.
        /// </summary>
        private readonly string m_plateReaderSerialNumber;
        /// <summary>
        /// Event kinds the server asked for. PlateEvent decides whether reads are queued at all,
        /// and the two image items decide whether images stay attached. Add and remove lock on the
        /// list itself.
        /// </summary>
        public List<PlateReaderWatchItems> WatchItems = new List<PlateReaderWatchItems>();
        /// <summary>
        /// May be null. In that case reads that cannot be sent are dropped instead of stored, and
        /// LoadPersistedReads returns at once.
        /// </summary>
        private readonly IStoreForwardManager m_storeForwardManager;
        /// <summary>
        /// Ids of reads taken back from the store and queued for sending. Guarded by a lock on the
        /// list itself, because LoadPersistedReads fills it on a worker task while the queue
        /// handlers check and trim it.
        /// </summary>
        private readonly List<Guid> m_queuedPersistedReads = new List<Guid>();
        /// <summary>
        /// Task running LoadPersistedReads. LoadPersisted will not start another while this one is
        /// unfinished.
        /// </summary>
        private Task m_task;

        public PlateReaderSecurityCenterClient(SecurityCenterProxy proxy, string serialNumber, IStoreForwardManager storeForwardManager) : base(proxy)
        {
            Log.RegisterSourceIfNecessary("Security Center Extension (Verbose)", false);
            m_plateReaderSerialNumber = serialNumber;
            m_storeForwardManager = storeForwardManager;
            // Caps the base queue size at 20, so a base value of 50 becomes 20 while 8 stays 8.
            // This cap bounds both the reload batch size and the point where reloading stops
            // adding to the queue.
            SecurityCenterProxyEventQueueSize = Math.Min(20, SecurityCenterProxyEventQueueSize);
            if (m_storeForwardManager != null)
            {
                Log.LogInformation("Security Center Extension", $"Store&Forward currently contains {m_storeForwardManager.NumberOfStoredPlates()} plate reads.");
            }
        }

        public void AddWatchItem(PlateReaderWatchItems item)
        {
            // Verify WatchItem not already present
            if (WatchItems.Contains(item))
            {
                return;
            }

            lock(WatchItems)
            {
                WatchItems.Add(item);
                Log.LogDebug("Security Center Extension", $"Added item '{item}' to WatchedItems, Count= {WatchItems.Count}");

                // Restart loading persisted reads (if needed)
                if (item == PlateReaderWatchItems.PlateEvent && IsConnected && !ServerDatabaseIsDown && !CommunicationDenied)
                {
                    PersistedDataMayExist = true;
                    LoadPersisted();
                }
            }
        }

        /// <summary>
        /// Disconnects a Plate Reader Unit from SC
        /// </summary>
        /// <param name="serialNumber">serial number of the plate reader</param>
        public void PlateReaderAsyncDisconnect(string serialNumber)
        {
            // Does nothing when the base class has no queue. Otherwise the message is handled
            // later by HandlePlateReaderDisconnect, in queue order.
            if (AsyncProcess != null)
            {
                var disconnect = new PlateReaderDisconnect
                {
                    PlateReaderSerialNumber = serialNumber
                };

                AsyncProcess.AddProcessData(disconnect);
            }
        }

        /// <summary>
        /// Connects a Plate Reader Unit from SC
        /// </summary>
        /// <param name="plateReader">PlateReader as obtained from SC</param>
        public void PlateReaderConnect(LprUnitInfo plateReader)
        {
            if (AsyncProcess != null)
            {
                // Queued at first priority so the connect is handled ahead of items already
                // waiting.
                AsyncProcess.AddProcessDataFirstPriority(plateReader);
            }
        }

        /// <summary>
        /// Disconnects a Plate Reader Unit from SC
        /// </summary>
        /// <param name="serialNumber">serial number of the plate reader</param>
        public void PlateReaderDisconnect(string serialNumber)
        {
            try
            {
                // Unlike PlateReaderAsyncDisconnect, this calls the server on the caller's thread
                // and leaves IsConnected unchanged. A missing endpoint is ignored; other
                // exceptions reach the caller.
                if (Proxy != null && IsConnected)
                {
                    var req = new LprUnitDisconnectRequest { LprUnitSerialNumber = serialNumber };
                    Proxy.ServiceInterface.LprUnitDisconnect(req);
                }
            }
            catch (EndpointNotFoundException)
            {
                // Nothing to do...
            }
        }

        public void RemoveWatchItem(PlateReaderWatchItems item)
        {
            lock (WatchItems)
            {
                // Once PlateEvent is removed, SendReadData stores every later read instead of
                // queueing it.
                WatchItems.Remove(item);
            }

            Log.LogInformation("Security Center Extension", $"Removed item '{item}' from WatchedItems, Count={WatchItems.Count}");
        }

        /// <summary>
        /// Add data to the process queue.
        /// </summary>
        public void SendReadData(ILprUnitReadDataEnvelope readDataEnvelope)
        {
            Log.LogInformation("Security Center Extension (Verbose)", $"NewPlate: '{readDataEnvelope.LprUnitReadData.PlateNumber}'. (IsConnected = { IsConnected }, ServerDatabaseIsDown = { ServerDatabaseIsDown }, CommunicationDenied = { CommunicationDenied }, WatchItem contains PlateEvent = { WatchItems.Contains(PlateReaderWatchItems.PlateEvent) }).");

            // Any one of these conditions stores the read instead of queueing it. For example,
            // while ServerDatabaseIsDown is set, every new read goes to the store without reaching
            // the server.
            if (!IsConnected || !WatchItems.Contains(PlateReaderWatchItems.PlateEvent) || ServerDatabaseIsDown || CommunicationDenied)
            {
                PersistReadData(readDataEnvelope.LprUnitReadData);
                return;
            }

            // With no queue, the read is neither queued nor stored.
            if (AsyncProcess != null)
            {
                readDataEnvelope.StartUse();
                AsyncProcess.AddProcessData(readDataEnvelope);
            }
        }

        protected override void HandleError(object data)
        {
            // A failed item may be a raw read, as queued by LoadPersistedReads, or an envelope, as
            // queued by SendReadData. Both are reduced to LprUnitReadData and stored before the
            // base class handles the error. Any other item goes to the base class only.
            var lprUnitReadData = data as LprUnitReadData;
            if (lprUnitReadData == null)
            {
                lprUnitReadData = (data as ILprUnitReadDataEnvelope)?.LprUnitReadData;
            }

            if (lprUnitReadData != null)
            {
                Log.LogInformation("Security Center Extension (Verbose)", $"Queuing '{lprUnitReadData.PlateNumber}' (and future reads) until error condition resumes.");
                PersistReadData(lprUnitReadData);
            }

            base.HandleError(data);
        }

        protected override void LoadPersisted()
        {
            // Skips when nothing is known to be stored, when the queue still holds items, when
            // PlateEvent is not watched, or when an earlier load is still running. The last check
            // keeps two loads from queueing the same stored reads.
            if (!PersistedDataMayExist || AsyncProcess.QueueSize > 0 || !WatchItems.Contains(PlateReaderWatchItems.PlateEvent) || (m_task != null && !m_task.IsCompleted))
            {
                return;
            }

            // The store is read on a pool task so the caller is not blocked by it.
            m_task = Task.Factory.StartNew(LoadPersistedReads);
        }

        /// <summary>
        /// Dispatches on the runtime type of the message. Raw reads and envelopes both end in
        /// HandleLprUnitReadData.
        /// </summary>
        protected override void ProcessAsync(object msg)
        {
            if (msg is PlateReaderDisconnect)
            {
                HandlePlateReaderDisconnect(msg as PlateReaderDisconnect);
            }
            else if (msg is LprUnitInfo)
            {
                HandleLprUnitInfo(msg as LprUnitInfo);
            }
            else if (msg is LprUnitReadData)
            {
                HandleLprUnitReadData(msg as LprUnitReadData);
            }
            else if (msg is ILprUnitReadDataEnvelope)
            {
                var envelope = msg as ILprUnitReadDataEnvelope;
                HandleLprUnitReadData(envelope.LprUnitReadData);
            }
            else if (msg is KeepAliveObject)
            {
                HandleKeepAliveObject();
            }
            else
            {
                Log.LogWarning("Security Center Extension", $"Unrecognized asynchronous item: {msg}");
            }
        }

        internal void PersistQueuedReads()
        {
            // An empty queue needs no draining.
            if (AsyncProcess.QueueSize <= 0)
            {
                return;
            }

            Log.LogInformation("Security Center Extension (Verbose)", $"PersistQueuedReads queuesize {AsyncProcess.QueueSize}");

            object o;
            // Pops items until PopFirst returns null, storing each read. Connect, disconnect and
            // keep-alive items popped here are discarded.
            while ((o = AsyncProcess.PopFirst()) != null)
            {
                if (o is LprUnitReadData)
                {
                    PersistReadData(o as LprUnitReadData);
                }
                else if (o is ILprUnitReadDataEnvelope envelope && envelope.LprUnitReadData != null)
                {
                    PersistReadData(envelope.LprUnitReadData);
                }
            }
        }

        private void HandleKeepAliveObject()
        {
            // Keep-alives are sent only while connected.
            if (!IsConnected)
            {
                return;
            }

            if (Proxy == null)
            {
                Log.LogError("Security Center Extension", $"Not processing keep alive. Server not connected.");
                return;
            }

            Log.LogDebug("Security Center Extension (Verbose)", $"Sending keep alive request to '{Proxy.IpAddress}:{Proxy.WcfPort}'");
            Proxy.ServiceInterface.KeepAlive(new KeepAliveRequest());
        }

        private void HandleLprUnitInfo(LprUnitInfo lprUnitInfo)
        {
            // Connect
            var request = new LprUnitConnectRequest
            {
                PlateReaderInfo = lprUnitInfo
            };

            if (Proxy == null)
            {
                Log.LogWarning("Security Center Extension", $"Skipping connection operation to external system. Proxy is undefined.");
                IsConnected = false;
                return;
            }

            Log.LogInformation("Security Center Extension", $"Processing request for connecting unit '{lprUnitInfo.SerialNumber}' to external system '{Proxy.IpAddress}:{Proxy.WcfPort}'.");
            // Exceptions from the connect call are not caught here and propagate to the queue
            // processing in the base class.
            var response = Proxy.ServiceInterface.LprUnitConnect(request);

            var connectionResult = response.ConnectionResult;
            if (!connectionResult.IsSuccessful && connectionResult.Error != null)
            {
                Log.LogError("Security Center Extension", $"Error connecting to external system '{Proxy.IpAddress}:{Proxy.WcfPort}': {connectionResult.Error.ErrorType}");
            }
            else
            {
                Log.LogInformation("Security Center Extension", $"Connected to external system '{Proxy.IpAddress}:{Proxy.WcfPort}' with info: {lprUnitInfo.GetDescription()}");
            }

            // Both IsConnected and the unit's Connected flag follow IsSuccessful, whichever branch
            // did the logging above.
            IsConnected = connectionResult.IsSuccessful;
            lprUnitInfo.Connected = IsConnected;
        }

        private void HandleLprUnitReadData(LprUnitReadData lprUnitReadData)
        {
            // Checked again here because these flags can change while the item waits in the queue.
            if (!IsConnected || ServerDatabaseIsDown || CommunicationDenied)
            {
                PersistReadData(lprUnitReadData);
                return;
            }

            if (Proxy == null)
            {
                Log.LogError("Security Center Extension", $"Not processing read '{lprUnitReadData.PlateNumber}'. Server not connected. Retrying in {TimerRetryServerDatabaseTimeSpan.TotalMinutes} minute(s)");
                return;
            }

            // Images are stripped unless their watch items are present. With only PlateEvent
            // watched, both ContextImage and LprImage are sent as null. The read object itself is
            // changed, so a read stored after a failed send is stored without those images.
            if (!WatchItems.Contains(PlateReaderWatchItems.ContextImageWithPlateEvent))
            {
                lprUnitReadData.ContextImage = null;
            }

            if (!WatchItems.Contains(PlateReaderWatchItems.PlateImageWithPlateEvent))
            {
                lprUnitReadData.LprImage = null;
            }

            // The delay between capture and send is used only in the log message.
            var delta = DateTime.UtcNow - lprUnitReadData.TimestampUtc;
            Log.LogInformation("Security Center Extension (Verbose)", $"Sending read '{lprUnitReadData.PlateNumber}' after a delay of {delta}");

            var processLprUnitReadRequest = new ProcessLprUnitReadRequest
            {
                ReadData = lprUnitReadData
            };

            var processLprUnitReadResponse = Proxy.ServiceInterface.ProcessLprUnitRead(processLprUnitReadRequest);
            if (!processLprUnitReadResponse.Successful)
            {
                // DatabaseDown and SourceEntityNotRecognized set flags that make SendReadData and
                // this method store later reads without calling the server.
                switch (processLprUnitReadResponse.FailureReason)
                {
                    case FailureReason.DatabaseDown:

                        Log.LogWarning("Security Center Extension", $"Failed processing read '{lprUnitReadData.PlateNumber}' on the server. Server database is down. Retrying in {TimerRetryServerDatabaseTimeSpan.TotalMinutes} minute(s)");

                        ServerDatabaseIsDown = true;

                        break;

                    case FailureReason.SourceEntityNotRecognized:

                        Log.LogWarning("Security Center Extension", $"Failed processing read '{lprUnitReadData.PlateNumber}' on the server. Server is down. Retrying in {TimerRetryServerDatabaseTimeSpan.TotalMinutes} minute(s)");

                        CommunicationDenied = true;

                        break;

                    // A conversion error is not retried: the read is not stored again.
                    case FailureReason.ConversionError:

                        Log.LogError("Security Center Extension", $"Failed processing read '{lprUnitReadData.PlateNumber}' on the server. Conversion error. Losing read.");
                        break;

                    default:

                        Log.LogError("Security Center Extension", $"Failed processing read '{lprUnitReadData.PlateNumber}' on the server. Unknown error. Retrying in {TimerRetryServerDatabaseTimeSpan.TotalMinutes} minute(s)");

                        break;
                }
            }

            // Removed persisted event
            if (!processLprUnitReadResponse.Successful && processLprUnitReadResponse.FailureReason != FailureReason.ConversionError)
            {
                PersistReadData(lprUnitReadData);
            }
            else
            {
                lock (m_queuedPersistedReads)
                {
                    // Only reads queued by LoadPersistedReads have their ids listed here, so a
                    // live read that succeeds deletes nothing.
                    if (m_queuedPersistedReads.Contains(lprUnitReadData.ReadId))
                    {
                        if (m_storeForwardManager != null)
                        {
                            Log.LogDebug("Security Center Extension (Verbose)", $"Removing persisted read '{lprUnitReadData.PlateNumber}'");
                            m_storeForwardManager.DeletePlateById(lprUnitReadData.ReadId);
                        }

                        // If the event has been persisted before calling this method, we
                        // need to remove it from the list of queued persisted read so we
                        // won't delete one of the new ones.
                        m_queuedPersistedReads.Remove(lprUnitReadData.ReadId);
                    }
                }
            }
        }

        private void HandlePlateReaderDisconnect(PlateReaderDisconnect plateReaderDisconnectMsg)
        {
            // The request uses the serial carried in the message, not this client's own serial.
            var disconnectRequest = new LprUnitDisconnectRequest { LprUnitSerialNumber = plateReaderDisconnectMsg.PlateReaderSerialNumber };
            Log.LogInformation("Security Center Extension", $"Processing request for disconnecting unit '{disconnectRequest.LprUnitSerialNumber}' from external system '{Proxy?.IpAddress}:{Proxy?.WcfPort}'.");
            if (Proxy != null)
            {
                Proxy.ServiceInterface.LprUnitDisconnect(disconnectRequest);
            }

            // Marks the client disconnected even when Proxy is null and no request was sent.
            IsConnected = false;
        }

        /// <summary>
        /// Reads persisted reads from the store and forward manager
        /// </summary>
        private void LoadPersistedReads()
        {
            try
            {
                if (m_storeForwardManager == null)
                {
                    return;
                }

                if (AsyncProcess == null)
                {
                    return;
                }

                // With the queue size capped at 20, this reads 10 stored plates per pass. A queue
                // size of 4 would read 4.
                var numberToRead = Math.Min(10, SecurityCenterProxyEventQueueSize);
                var storedPlates = m_storeForwardManager.ReadXStoredPlates(numberToRead);
                foreach (var rd in storedPlates)
                {
                    // Stops once the queue is full. The remaining plates of this batch are not
                    // queued in this pass.
                    if (AsyncProcess.QueueSize >= SecurityCenterProxyEventQueueSize)
                    {
                        break;
                    }

                    // Stored plates with an empty Guid get a fresh id. Timestamps are stored in
                    // local time and converted back to UTC here, the reverse of PersistReadData.
                    var lprUnitReadData = new LprUnitReadData
                    {
                        ReadId = rd.Guid != Guid.Empty ? rd.Guid : Guid.NewGuid(),
                        ContextImage = rd.ContextImage?.Data,
                        LprImage = rd.PlateImage?.Data,
                        TimestampUtc = rd.TimeStamp.ToUniversalTime(),
                        PlateNumber = rd.LprRead,
                        X = rd.LongitudeX,
                        Y = rd.LatitudeY,
                        LprDeviceName = rd.LprCameraName ?? string.Empty,
                        LprUnitSerialNumber = m_plateReaderSerialNumber,
                        HasValidWatermark = true,
                        AnalyticsInfos = XElementHelper.ConvertDictionaryToXml(rd.CustomFieldsDictionary ?? new Dictionary<string, CustomField>())
                    };

                    // The State Name custom field, when it has a value, becomes the upper-cased
                    // State of the rebuilt read.
                    if (rd.CustomFieldsDictionary != null)
                    {
                        rd.CustomFieldsDictionary.TryGetValue("State Name", out var state);
                        if (state.Value != null)
                        {
                            lprUnitReadData.State = state.Value.ToUpper();
                        }
                    }

                    // The id is recorded before the read is queued, so the handler, which may run
                    // as soon as the item is in the queue, recognizes it as a stored read.
                    lock (m_queuedPersistedReads)
                    {
                        m_queuedPersistedReads.Add(lprUnitReadData.ReadId);
                    }
                    Log.LogInformation("Security Center Extension (Verbose)", $"Queuing persisted read {lprUnitReadData.PlateNumber}.");
                    AsyncProcess.AddProcessData(lprUnitReadData);
                }

                // A full batch means more plates may be stored. With 10 requested, 10 returned
                // keeps the flag set, while 7 returned clears it.
                if (storedPlates.Count >= numberToRead)
                {
                    PersistedDataMayExist = true;
                }
                else
                {
                    PersistedDataMayExist = false;
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Ignored
            }
            catch (Exception ex)
            {
                // Exceptions end this pass and are logged here instead of being left on the task.
                Log.LogWarning("Security Center Extension", "Problem at LoadPersistedReads()", ex);
            }
        }

        private void PersistReadData(LprUnitReadData readData)
        {
            // Without a store manager the read is dropped.
            if (m_storeForwardManager == null)
            {
                // Cannot persist the information
                return;
            }

            lock (m_queuedPersistedReads)
            {
                // A listed id belongs to a read that came from the store and is still there, so
                // storing it again would duplicate it.
                if (m_queuedPersistedReads.Contains(readData.ReadId))
                {
                    // The read data has already been queued
                    Log.LogDebug("Security Center Extension (Verbose)", $"No need to persist read '{readData.PlateNumber}': already persisted.");
                    return;
                }
            }

            // Convert the read data into a parsed license plate object
            var pluginName = readData.LprImage != null ? readData.LprDeviceName : string.Empty;
            var videoUnitName = string.Empty; // We should not know the name of the video unit. The packet is supposed to be self sufficient.
            var plate = new StorageLicensePlate(pluginName, videoUnitName)
            {
                Guid = readData.ReadId,
                LprRead = readData.PlateNumber,
                SourceUrl = Network.GetIpAddress(AddressFamily.Unknown).ToString(),
                TimeStamp = readData.TimestampUtc.ToLocalTime(),
                ContextImage = readData.ContextImage == null ? null : new QualaZo.Common.Objects.PlateReader.Interface.RawImage(readData.ContextImage, true),
                PlateImage = readData.LprImage == null ? null : new QualaZo.Common.Objects.PlateReader.Interface.RawImage(readData.LprImage, true),
                LongitudeX = readData.X,
                LatitudeY = readData.Y
            };

            // Set the custom fields dictionary
            if (readData.AnalyticsInfos != null)
            {
                // AnalyticsInfos already carries the custom fields, including State Name when the
                // read was rebuilt by LoadPersistedReads. Without AnalyticsInfos, only the State
                // is kept.
                var fields = XElementHelper.ConvertXmlToDictionary(readData.AnalyticsInfos);
                foreach (var field in fields)
                {
                    plate.CustomFieldsDictionary[field.Key] = field.Value;
                }
            }
            else
            {
                plate.CustomFieldsDictionary["State Name"] = new CustomField(readData.State);
            }

            Log.LogDebug("Security Center Extension (Verbose)", $"Persisting '{readData.PlateNumber}'");

            m_storeForwardManager.StorePlate(plate);

            // Setting this flag lets the next LoadPersisted call pick the read up again.
            PersistedDataMayExist = true;
        }
    }
}
