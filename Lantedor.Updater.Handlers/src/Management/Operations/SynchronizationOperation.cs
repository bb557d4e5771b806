/*
 * Sends a synchronization request carrying a manifest, then serves the remote side's file requests
 * chunk by chunk from the local cache, until a SynchronizationResponse with the matching id
 * completes the transaction. Each FileRequest names an update file and a byte offset. GetFilePath
 * maps it to a cache folder chosen by application type and checks that the result stays inside
 * that folder. ProcessFileRequest reads up to BytesCount bytes from that offset into a buffer
 * owned by the instance and sends them back. Unlike the rollback and update operations, completion
 * needs only the response, not an identification event.
 */
namespace Lantedor.Updater.Handlers.Management.Operations
{
    using Lantedor.Updater.Handlers.Management.Transactions;
    using Lantedor.Updater.Handlers.Services;
    using Lantedor.Updater.Shared.Communication.DataContracts;
    using Lantedor.Updater.Shared.Diagnostics;
    using Lantedor.Updater.Shared.Enumerations;
    using Lantedor.Updater.Shared.Messaging.Serialization;
    using Lantedor.Updater.Shared.Messaging.Service;
    using Lantedor.Updater.Shared.Net;
    using Lantedor.Updater.Shared.Threading;
    using System;
    using System.IO;
    using System.Threading;

    internal sealed class SynchronizationOperation : AsynchronousOperation
    {
        #region Static Properties

        /// <summary>
        /// Chunk size in bytes, 512000 by default. Each instance sizes its read buffer from this
        /// value when it is constructed.
        /// </summary>
        public static int BytesCount { get; set; }

        #endregion

        #region Fields

        /// <summary>
        /// Reused for every chunk and sent in full. The receiver must rely on FileResponse.Length
        /// to know how many leading bytes are valid.
        /// </summary>
        private readonly byte[] m_dataBytes;
        private readonly ICacheLocator m_cacheLocator;
        private readonly Host m_host;

        #endregion

        #region Constructors

        static SynchronizationOperation()
        {
            BytesCount = 512000;
        }

        public SynchronizationOperation(Host host, IEndpoint endpoint, ICacheLocator cacheLocator) : base(endpoint)
        {
            this.m_dataBytes = new byte[BytesCount];
            this.m_host = host;
            this.m_cacheLocator = cacheLocator;
        }

        #endregion

        #region Properties

        public object AsyncState { get; set; }

        public AsyncCallback EndSynchronizationRequestCallback { get; set; }

        public Manifest Manifest { get; set; }

        #endregion

        #region public/Methods

        /// <summary>
        /// Once a response has been saved, every later message is refused, including file requests.
        /// A FileRequest is always reported as handled, even when the file cannot be found or read.
        /// </summary>
        public override bool HandleMessage(MobileSharpMessage message)
        {
            if (!this.IsTransactionPending)
            {
                return false;
            }

            if (this.IsResponseReceived)
            {
                return false;
            }

            var updatePingNotification = message as UpdatePingNotification;
            if (updatePingNotification != null)
            {
                return this.ProcessUpdatePingNotification(updatePingNotification);
            }

            if (message is FileRequest)
            {
                this.ProcessFileRequest(message as FileRequest);
                return true;
            }

            var response = message as SynchronizationResponse;
            if (response == null)
            {
                return false;
            }

            if (!this.IsExpectedResponseToRequest(response))
            {
                return false;
            }

            this.SaveResponse(response);
            this.CompleteTransaction();

            return true;
        }

        /// <summary>
        /// Sends the synchronization request. If the send throws, a pool-thread action stores a
        /// failed response stamped with this request's id and then completes the AsyncResult, so
        /// the caller still receives its callback.
        /// </summary>
        public override AsyncResult StartAsyncOperation()
        {
            var asyncResult = new AsyncResult(this.EndSynchronizationRequestCallback, this.AsyncState);

            var request = BuildSynchronizationRequest(this.Manifest);
            this.Transaction = new SynchronizationTransaction
            {
                Request = request,
                AsyncResult = asyncResult,
            };
            this.Transaction.Initiate();

            try
            {
                var serializer = new MessageSerializer<MobileSharpMessage>(request);
                this.Endpoint.SendData(serializer.Bytes);
            }
            catch (Exception e)
            {
                Logger.Instance.WriteError(TraceSourceType.UpdaterManager, string.Format("[{0} {1}] Unable to send the Synchronization request to the remote Updater Service ({2}): {3}", this.m_host.Type.ToString(), this.m_host.Name, this.Endpoint.RemoteIpEndPoint, e.Message));

                Action adandonRequest = () =>
                {
                    this.Transaction.Response = new SynchronizationResponse
                    {
                        RequestId = request.Id,
                        Succeeded = false,
                        Failure = Failure.ExceptionRaised
                    };

                    asyncResult.Complete();
                };

                ThreadPool.QueueUserWorkItem(_ => adandonRequest());
            }

            return this.Transaction.AsyncResult;
        }

        #endregion

        #region Private Methods

        private static SynchronizationRequest BuildSynchronizationRequest(Manifest manifest)
        {
            return new SynchronizationRequest
            {
                Manifest = manifest
            };
        }

        /// <summary>
        /// Returns an empty string for an unknown application type or for a path that leaves its
        /// base folder. File.Exists is false for an empty string, so ProcessFileRequest then logs
        /// an error and sends nothing.
        /// </summary>
        private string GetFilePath(UpdateFile updateFile)
        {
            string baseFolder;

            switch (updateFile.ApplicationType)
            {
                case ApplicationType.PlateReaderServer:
                    baseFolder = this.m_cacheLocator.SharpFolder;
                    break;
                case ApplicationType.UpdaterService:
                    baseFolder = this.m_cacheLocator.UpdaterServiceFolder;
                    break;
                case ApplicationType.SharpFirmware:
                    baseFolder = this.m_cacheLocator.SharpFirmwareFolder;
                    break;
                case ApplicationType.SharpOS:
                    baseFolder = this.m_cacheLocator.SharpOSFolder;
                    break;
                default:
                    return string.Empty;
            }

            // The layout is base folder, then version, then the relative path. For example,
            // version "2.1" and "bin/app.dll" give baseFolder/2.1/bin/app.dll.
            var directory = Path.Combine(baseFolder, updateFile.ApplicationVersion);
            var filePath = Path.Combine(directory, updateFile.RelativeFilePath);

            // The relative path comes from the remote message. A value such as "../../x" would
            // resolve above baseFolder, so it is refused here.
            if (!IsWithinFolder(baseFolder, filePath))
            {
                return string.Empty;
            }

            return filePath;
        }

        private static bool IsWithinFolder(string baseFolder, string path)
        {
            // An empty base resolves to the current directory. The separator added below keeps a
            // base of "C:\cache" from accepting "C:\cache2\file".
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                fullBase += Path.DirectorySeparatorChar;
            }

            var fullPath = Path.GetFullPath(path);
            // The comparison ignores case, so "C:\Cache\a" counts as inside "C:\cache\".
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        private void ProcessFileRequest(FileRequest fileRequest)
        {
            var filePath = this.GetFilePath(fileRequest.UpdateFile);

            if (!File.Exists(filePath))
            {
                Logger.Instance.WriteError(string.Format("File requested '{0}' does not exist. Synchronization will not be successful.", filePath));
                return;
            }

            try
            {
                int length;

                using (var fileStream = File.OpenRead(filePath))
                {
                    // Each request carries its own offset, so the remote side drives the sequence.
                    // With a 1,200,000-byte file the reads start at 0, 512000 and 1024000, and the
                    // last one returns 176000 bytes.
                    var position = fileRequest.CurrentPosition;
                    fileStream.Seek(position, SeekOrigin.Begin);
                    length = fileStream.Read(this.m_dataBytes, 0, this.m_dataBytes.Length);
                }

                var newPosition = fileRequest.CurrentPosition + length;

                var fileResponse = new FileResponse
                {
                    Data = this.m_dataBytes,
                    Length = length,
                    NewPosition = newPosition,
                    Last = length < BytesCount,
                    RequestId = fileRequest.Id
                };

                // Initiate is called again for each chunk, once the read has succeeded and before
                // the send.
                this.Transaction.Initiate();

                var serializer = new MessageSerializer<MobileSharpMessage>(fileResponse);
                this.Endpoint.SendData(serializer.Bytes);
            }
            catch (Exception e)
            {
                Logger.Instance.WriteError(e);
            }
        }

        #endregion
    } // class
} // namespace
