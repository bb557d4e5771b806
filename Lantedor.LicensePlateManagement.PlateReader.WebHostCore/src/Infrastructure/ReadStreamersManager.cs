/*
 * Fans out best-plate events from the plate reader manager to read streamers registered per LPR
 * camera name. Each accepted plate is queued on a TaskMessageQueue whose action is
 * OnLicensePlateReceivedAsync. For each plate, that action sends a JSON copy to the streamers for
 * the plate's camera and to those registered under the empty any-camera name, each copy preceded
 * by a Content-Type/Content-Length header. A streamer whose write fails is disposed and removed
 * from every camera list. The dictionary is concurrent, while each per-camera list is locked
 * through its SyncRoot.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Infrastructure
{
    using QualaZo.Common.Objects.PlateReader.Interface;

    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Newtonsoft.Json;
    using Sharp.Common.IntegrationApi;
    using Sharp.Common.Objects.Database.Interface;
    using Sharp.Common.Threading;
    using Plate = Sharp.Common.Objects.Database.Interface.Plate;
    using ILicensePlate = Sharp.Common.Objects.PlateReader.Interface.ILicensePlate;

    public sealed class ReadStreamersManager : IReadStreamersManager, IDisposable
    {
        /// <summary>
        /// Throws on a null manager. The queue and dictionary are created before subscribing to the
        /// event, so an event raised straight after subscription finds them ready.
        /// </summary>
        public ReadStreamersManager(IPlateReaderManager plateReaderManager)
        {
            if (plateReaderManager is null)
            {
                throw new ArgumentNullException(nameof(plateReaderManager),
                    "The plate reader manager instance has not been specified.");
            }

            m_taskMessageQueue = TaskMessageQueue<ILicensePlate>.FromAsyncAction(OnLicensePlateReceivedAsync, true);
            m_readStreamers = new ConcurrentDictionary<string, List<ReadStreamer>>();
            m_plateReaderManager = plateReaderManager;

            m_plateReaderManager.AsyncBestPlateChanged += OnBestPlateChanged;
        }

        /// <summary>
        /// A second call returns early. Unsubscribing before disposing the queue stops new events
        /// from reaching it. An event racing with this method is covered by the
        /// ObjectDisposedException catch in OnBestPlateChanged.
        /// </summary>
        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }

            m_plateReaderManager.AsyncBestPlateChanged -= OnBestPlateChanged;
            m_taskMessageQueue.Dispose();
            
            m_disposed = true;
        }

        /// <summary>
        /// Raised after every registration, with empty EventArgs.
        /// </summary>
        public event EventHandler StreamerRegistered;

        /// <summary>
        /// Handler for the manager's best-plate event. Null plates and plates with a blank camera
        /// name are dropped, because streamers are looked up by that name. Everything else is
        /// queued so the per-streamer work runs in OnLicensePlateReceivedAsync.
        /// </summary>
        private void OnBestPlateChanged(ILicensePlate bestPlate)
        {
            try
            {
                if (bestPlate is null || string.IsNullOrWhiteSpace(bestPlate.LprCameraName))
                {
                    return;
                }

                if (m_disposed)
                {
                    return;
                }

                m_taskMessageQueue.QueueMessage(bestPlate);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Turns the camera id into a camera name through the plate reader, then stores a new
        /// streamer under that name. Throws InvalidOperationException while the manager has no
        /// plate reader. In this class a streamer is removed only after one of its writes fails.
        /// </summary>
        public IReadStreamer RegisterStreamer(uint cameraId, bool discardImages, bool cropLprImage)
        {
            if (m_plateReaderManager.PlateReader is null)
            {
                throw new InvalidOperationException("The Plate reader instance is not set. The initialization of the Plate reader manager may not be completed.");
            }

            var lprCameraName = m_plateReaderManager.PlateReader.GetLprCameraNameFromId(cameraId);

            var readStreamer = new ReadStreamer()
            {
                DiscardImages = discardImages,
                CropLprImage = cropLprImage
            };

            // GetOrAdd may build a list that is thrown away if another thread adds the key first.
            // The list that is actually stored is the one returned, so the add below locks the
            // same object that readers lock.
            var readStreamers = m_readStreamers.GetOrAdd(lprCameraName, new List<ReadStreamer>());
            lock (GetSyncRoot(readStreamers))
            {
                readStreamers.Add(readStreamer);
            }

            StreamerRegistered?.Invoke(this, new EventArgs() );

            return readStreamer;
        }

        /// <summary>
        /// Builds the database Plate for one streamer. With discardImages, both images are null and
        /// both sizes are 0. Otherwise the context image is included, plus either the cropped
        /// sub-image (cropLprImage true) or the full LPR image. Custom fields become PlateAnalytics
        /// entries, or an empty list when there are none.
        /// </summary>
        private static Plate ConvertToPlate(ILicensePlate licensePlate, bool discardImages, bool cropLprImage)
        {
            var ctx = discardImages ? null : licensePlate.ContextImage.Data;
            var lpr = discardImages ? null : (cropLprImage ? licensePlate.LprSubImage.Data : licensePlate.LprImage.Data);

            var analytics = new List<PlateAnalytics>();
            if (licensePlate.CustomFieldsDictionary != null)
            {
                analytics = licensePlate.CustomFieldsDictionary
                 .Select(a => new PlateAnalytics
                 {
                     Key = a.Key,
                     Value = a.Value.Value,
                     Score = a.Value.Score
                 })
                 .ToList();
            }

            return new Plate
            {
                ContextCameraName = licensePlate.ContextCameraName,
                ContextImage = ctx,
                ContextImageSize = discardImages ? 0 : ctx.Length,
                Id = licensePlate.Guid,
                Latitude = licensePlate.LatitudeY,
                Longitude = licensePlate.LongitudeX,
                LprCameraName = licensePlate.LprCameraName,
                PlateImage = lpr,
                PlateImageSize = discardImages ? 0 : lpr.Length,
                PlateRead = licensePlate.LprRead,
                SourceUrl = licensePlate.SourceUrl,
                TimeStamp = licensePlate.TimeStamp,
                PlateAnalytics = analytics
            };
        }

        /// <summary>
        /// Every per-camera List is locked through its ICollection.SyncRoot, so registration,
        /// snapshotting and removal contend on the same object for a given camera.
        /// </summary>
        private static object GetSyncRoot(ICollection readStreamers) => readStreamers.SyncRoot;

        /// <summary>
        /// Returns a fresh copy, so the caller can iterate and await without holding locks while
        /// other threads add or remove streamers.
        /// </summary>
        private IEnumerable<ReadStreamer> GetRegisteredStreamers(string lprCameraName)
        {
            var streamers = new List<ReadStreamer>();
            if (m_readStreamers.TryGetValue(lprCameraName, out var spefificCamerStreamers))
            {
                lock (GetSyncRoot(spefificCamerStreamers))
                {
                    streamers.AddRange(spefificCamerStreamers);
                }
            }

            // Example: "Cam1" yields Cam1's streamers followed by the any-camera streamers. The
            // empty name takes only the first branch, so that group is not added twice.
            if (!string.Equals(lprCameraName, AnyCameraName) &&
                m_readStreamers.TryGetValue(AnyCameraName, out var anyCameraStreamers))
            {
                lock (GetSyncRoot(anyCameraStreamers))
                {
                    streamers.AddRange(anyCameraStreamers);
                }
            }

            return streamers;
        }

        /// <summary>
        /// Streamers are collected first, so images are compressed only when someone is listening.
        /// JPEG compression happens once, before the loop, not once per streamer.
        /// </summary>
        private async Task OnLicensePlateReceivedAsync(ILicensePlate licensePlate)
        {
            var readStreamers = GetRegisteredStreamers(licensePlate.LprCameraName);
            if (!readStreamers.Any())
            {
                return;
            }

            if (!licensePlate.LprImage.IsCompressed)
            {
                licensePlate.LprImage.Compress(RawImage.CompressedImageFormatType.Jpeg);
            }

            if (!licensePlate.LprSubImage.IsCompressed)
            {
                licensePlate.LprSubImage.Compress(RawImage.CompressedImageFormatType.Jpeg);
            }

            // Each streamer gets its own serialization because its image options may differ. For
            // example, 1200 bytes of UTF-8 JSON gives "Content-Type: text/json\r\nContent-Length:
            // 1200\r\n\r\n" ahead of the body.
            foreach (var streamer in readStreamers)
            {
                var plate = ConvertToPlate(licensePlate, streamer.DiscardImages, streamer.CropLprImage);
                var jsonPlate = JsonConvert.SerializeObject(plate);

                var plateBytes = Encoding.UTF8.GetBytes(jsonPlate);

                var header = string.Format(ReadHeaderTemplate, plateBytes.Length);
                var headerBytes = Encoding.UTF8.GetBytes(header);

                // On a false result the streamer is unregistered. The loop walks a copy, so the
                // removal does not disturb iteration.
                var streamingSuccessful = await streamer.WriteAsync(headerBytes, plateBytes);
                if (!streamingSuccessful)
                {
                    UnregisterReadStreamer(streamer);
                }
            }
        }

        /// <summary>
        /// Disposes the streamer, then removes it from every camera list, because the caller has no
        /// record of the key it was registered under. Emptied lists stay in the dictionary.
        /// </summary>
        private void UnregisterReadStreamer(ReadStreamer readStreamer)
        {
            readStreamer.Dispose();

            var camerasNames = m_readStreamers.Keys;
            foreach (var name in camerasNames)
            {
                if (m_readStreamers.TryGetValue(name, out var streamers))
                {
                    lock (GetSyncRoot(streamers))
                    {
                        streamers.Remove(readStreamer);
                    }
                }
            }
        }

        /// <summary>
        /// Maps a camera name to its registered streamers. Each list is changed only under its
        /// SyncRoot lock.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<ReadStreamer>> m_readStreamers;
        private readonly IPlateReaderManager m_plateReaderManager;
        private static readonly string ContentLengthHeader = "Content-Length: {0}\r\n\r\n";
        private static readonly string ContentTypeHeader = "Content-Type: text/json\r\n";
        /// <summary>
        /// A Content-Type line, then a Content-Length line with placeholder {0}, then the blank
        /// line that ends the header block.
        /// </summary>
        private static readonly string ReadHeaderTemplate = (new StringBuilder())
                                                            .Append(ContentTypeHeader)
                                                            .Append(ContentLengthHeader)
                                                            .ToString();
        private readonly TaskMessageQueue<ILicensePlate> m_taskMessageQueue;
        private bool m_disposed;
        /// <summary>
        /// The empty string keys the streamers that receive plates from every camera. Plates with a
        /// blank name are dropped earlier, so no plate is looked up under this key directly.
        /// </summary>
        private readonly string AnyCameraName = String.Empty;
    }
}
