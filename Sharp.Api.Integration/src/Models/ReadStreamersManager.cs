/*
 * Streams license-plate reads to registered read streamers as JSON messages, grouped by LPR camera
 * name. The plate reader manager's best-plate event feeds plates into a task message queue, and
 * the queue runs OnLicensePlateReceivedAsync for each plate. That handler takes a snapshot of the
 * matching streamers, compresses the images once, and writes a header and a JSON body to each
 * streamer. A streamer whose write fails is disposed and removed from every camera list.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Models
{
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using System;
    using QualaZo.Common.Objects.PlateReader.Interface;
    using Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Streaming;
    using Lantedor.LicensePlateManagement.Sharp.Common.IntegrationApi;
    using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;
    using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
    using Lantedor.LicensePlateManagement.Sharp.Common.Threading;
    using Newtonsoft.Json;
    using RawImage = QualaZo.Common.Objects.PlateReader.Interface.RawImage;

    public sealed class ReadStreamersManager : IReadStreamersManager, IDisposable
    {
        private static readonly string ContentLengthHeader;

        private static readonly string ContentTypeHeader;

        /// <summary>
        /// Content-Type line, then the Content-Length line and a blank line; {0} takes the UTF-8
        /// byte count of the body, so a 120-byte body produces "Content-Length: 120" followed by an
        /// empty line.
        /// </summary>
        private static readonly string ReadHeaderTemplate;

        private readonly IPlateReaderManager m_plateReaderManager;

        /// <summary>
        /// Keyed by LPR camera name. Each list is locked on its SyncRoot for every add, copy and
        /// remove. Lists are never taken out of the dictionary, so an emptied list stays in place.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<ReadStreamer>> m_readStreamers;

        /// <summary>
        /// Hands each queued plate to OnLicensePlateReceivedAsync, away from the thread that raised
        /// the plate event.
        /// </summary>
        private readonly TaskMessageQueue<ILicensePlate> m_taskMessageQueue;

        /// <summary>
        /// Makes Dispose run only once and stops OnBestPlateChanged from queueing plates after
        /// disposal.
        /// </summary>
        private bool m_disposed;

        public event EventHandler StreamerRegistered;

        static ReadStreamersManager()
        {
            ContentLengthHeader = "Content-Length: {0}\r\n\r\n";
            ContentTypeHeader = "Content-Type: text/json\r\n";
            StringBuilder headerBuilder = new StringBuilder();
            headerBuilder.Append(ContentTypeHeader);            
            headerBuilder.Append(ContentLengthHeader);
            ReadHeaderTemplate = headerBuilder.ToString();
        }

        /// <summary>
        /// Streamers stored under this key also receive plates from every other camera; see
        /// GetRegisteredStreamers.
        /// </summary>
        private readonly string AnyCameraName = string.Empty;

        public ReadStreamersManager(IPlateReaderManager plateReaderManager)
        {
            if (plateReaderManager == null)
            {
                throw new ArgumentNullException(nameof(plateReaderManager), "The plate reader manager instance has not been specified.");
            }

            // The queue is created before the event subscription below, because OnBestPlateChanged
            // calls QueueMessage as soon as it is subscribed.
            this.m_taskMessageQueue = TaskMessageQueue<ILicensePlate>.FromAsyncAction(this.OnLicensePlateReceivedAsync, true);
            this.m_readStreamers = new ConcurrentDictionary<string, List<ReadStreamer>>();

            this.m_plateReaderManager = plateReaderManager;
            this.m_plateReaderManager.AsyncBestPlateChanged += this.OnBestPlateChanged;
        }

        public void Dispose()
        {
            if (this.m_disposed)
            {
                return;
            }

            // Unsubscribing before disposing the queue stops new plates from reaching a queue that
            // is being torn down.
            this.m_plateReaderManager.AsyncBestPlateChanged -= this.OnBestPlateChanged;
            this.m_taskMessageQueue.Dispose();

            this.m_disposed = true;
        }

        /// <summary>
        /// Drops null plates and plates that have a blank LPR camera name. The
        /// ObjectDisposedException catch covers the queue being disposed between the m_disposed
        /// check and QueueMessage.
        /// </summary>
        private void OnBestPlateChanged(ILicensePlate bestPlate)
        {
            try
            {
                if (bestPlate == null || string.IsNullOrWhiteSpace(bestPlate.LprCameraName))
                {
                    return;
                }

                if (this.m_disposed)
                {
                    return;
                }

                this.m_taskMessageQueue.QueueMessage(bestPlate);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Throws while the manager has no PlateReader. Registrations that map to the same camera
        /// name share one list. The returned object is the same instance that later receives the
        /// writes.
        /// </summary>
        public IReadStreamer RegisterStreamer(uint cameraId, bool discardImages, bool cropLprImage)
        {
            if (this.m_plateReaderManager.PlateReader == null)
            {
                throw new InvalidOperationException("The Plate reader instance is not set. The initialization of the Plate reader manager may not be completed.");
            }

            string lprCameraName = this.m_plateReaderManager.PlateReader.GetLprCameraNameFromId(cameraId);
            ReadStreamer readStreamer = new ReadStreamer() { DiscardImages = discardImages, CropLprImage = cropLprImage };
            // The new list argument is evaluated on every call and is discarded when the key
            // already exists.
            List<ReadStreamer> readStreamers = this.m_readStreamers.GetOrAdd(lprCameraName, new List<ReadStreamer>());
            lock (GetSyncRoot(readStreamers))
            {
                readStreamers.Add(readStreamer);
            }
            
            return readStreamer;
        }

        /// <summary>
        /// When discardImages is set, both images are null and both sizes are 0. Otherwise the
        /// plate image is LprSubImage if cropLprImage is set, or else the full LprImage. Each
        /// CustomFieldsDictionary entry becomes one PlateAnalytics holding its key, value and
        /// score.
        /// </summary>
        private static Plate ConvertToPlate(ILicensePlate licensePlate, bool discardImages, bool cropLprImage)
        {
            byte[] contextImageData = discardImages ? null : licensePlate.ContextImage.Data;

            byte[] imageData = discardImages ? null : cropLprImage ? licensePlate.LprSubImage.Data : licensePlate.LprImage.Data;
            
            // Convert the license plate to the Plate class.
            return new Plate
            {
                ContextCameraName = licensePlate.ContextCameraName,
                ContextImage = contextImageData,
                ContextImageSize = discardImages ? 0 : contextImageData.Length,
                Id = licensePlate.Guid,
                Latitude = licensePlate.LatitudeY,
                Longitude = licensePlate.LongitudeX,
                LprCameraName = licensePlate.LprCameraName,
                PlateImage = imageData,
                PlateImageSize = discardImages ? 0 : imageData.Length,
                PlateRead = licensePlate.LprRead,
                SourceUrl = licensePlate.SourceUrl,
                TimeStamp = licensePlate.TimeStamp,
                PlateAnalytics = licensePlate.CustomFieldsDictionary.Select(a => new PlateAnalytics() { Key = a.Key, Value = a.Value.Value, Score = a.Value.Score }).ToList(),
            };
        }

        /// <summary>
        /// List&lt;T&gt; implements ICollection.SyncRoot explicitly, so the list is passed as
        /// ICollection to reach it.
        /// </summary>
        private static object GetSyncRoot(ICollection readStreamers)
        {
            return readStreamers.SyncRoot;
        }

        /// <summary>
        /// Returns a copy, so the caller can await writes without holding any list lock. Streamers
        /// for the camera come first, then the any-camera streamers. The name check keeps the
        /// any-camera list from being added twice when the plate's own name equals that key.
        /// </summary>
        private IEnumerable<ReadStreamer> GetRegisteredStreamers(string lprCameraName)
        {
            List<ReadStreamer> assignedReadStreamers = new List<ReadStreamer>();

            List<ReadStreamer> readStreamers;
            if (this.m_readStreamers.TryGetValue(lprCameraName, out readStreamers))
            {
                lock (GetSyncRoot(readStreamers))
                {
                    assignedReadStreamers.AddRange(readStreamers);
                }
            }

            List<ReadStreamer> anyCameraStreamers;
            if (!string.Equals(lprCameraName, this.AnyCameraName)
                 && this.m_readStreamers.TryGetValue(this.AnyCameraName, out anyCameraStreamers))
            {
                lock (GetSyncRoot(anyCameraStreamers))
                {
                    assignedReadStreamers.AddRange(anyCameraStreamers);
                }
            }

            return assignedReadStreamers;
        }

        private async Task OnLicensePlateReceivedAsync(ILicensePlate licensePlate)
        {
            IEnumerable<ReadStreamer> readStreamers = this.GetRegisteredStreamers(licensePlate.LprCameraName);
            // When nothing is registered for this camera, the images are not compressed and
            // nothing is sent.
            if (readStreamers.Any())
            {
                // Compress the images.
                if (!licensePlate.LprImage.IsCompressed)
                {
                    licensePlate.LprImage.Compress(RawImage.CompressedImageFormatType.Png);
                }

                if (!licensePlate.LprSubImage.IsCompressed)
                {
                    licensePlate.LprSubImage.Compress(RawImage.CompressedImageFormatType.Png);
                }

                foreach (ReadStreamer readStreamer in readStreamers)
                {
                    // Each streamer gets its own conversion because image inclusion and cropping
                    // are set per streamer.
                    Plate plate = ConvertToPlate(licensePlate, readStreamer.DiscardImages, readStreamer.CropLprImage);
                    string json = JsonConvert.SerializeObject(plate);
                    byte[] responseBytes = Encoding.UTF8.GetBytes(json);
                    // Length is taken from the encoded bytes, not from the character count, so
                    // multi-byte characters are counted correctly.
                    string responseHeader = string.Format(ReadHeaderTemplate, responseBytes.Length);
                    byte[] headerBytes = Encoding.UTF8.GetBytes(responseHeader);
                    bool succeeded = await readStreamer.WriteAsync(headerBytes, responseBytes);
                    if (!succeeded)
                    {
                        // A failed write removes only this streamer, and the loop goes on with the
                        // rest of the snapshot.
                        this.UnregisterReadStreamer(readStreamer);
                    }
                }
            }
        }

        /// <summary>
        /// Disposes the streamer, then searches every camera list, because the key it was
        /// registered under is not recorded.
        /// </summary>
        private void UnregisterReadStreamer(ReadStreamer readStreamer)
        {
            readStreamer.Dispose();
            ICollection<string> lprCameraNames = this.m_readStreamers.Keys;
            foreach (string lprCameraName in lprCameraNames)
            {
                List<ReadStreamer> readStreamers;
                if (this.m_readStreamers.TryGetValue(lprCameraName, out readStreamers))
                {
                    lock (GetSyncRoot(readStreamers))
                    {
                        readStreamers.Remove(readStreamer);
                    }
                }
            }
        }
    }
}
