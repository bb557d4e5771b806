using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Logger;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.Patroller.v201309
{
    /// <summary>
    /// The recording members of <see cref="Contracts.Patroller.v201309.IPlateReaderService"/>: while a camera
    /// records, each new frame it takes is written as a JPEG (000001.jpg, ...) in the folder named by the movie;
    /// while plate info is saved for a camera, each best plate it reads is written to the folder as
    /// &lt;time&gt;_&lt;read&gt;.json with its LPR and context images. Each start answers false for an unknown
    /// camera, an empty name or a camera already doing it; each end answers whether the camera was doing it.
    /// </summary>
    public sealed partial class PlateReaderMobileExtension
    {
        private static readonly TimeSpan RecordingPeriod = TimeSpan.FromMilliseconds(100);

        private readonly Dictionary<string, Timer> m_recordings = new Dictionary<string, Timer>();
        private readonly Dictionary<string, string> m_plateInfoFolders = new Dictionary<string, string>();

        public bool StartRecording(string cameraName, string movieName)
        {
            if (!CanStart(cameraName, movieName))
            {
                return false;
            }

            lock (m_recordings)
            {
                if (m_recordings.ContainsKey(cameraName))
                {
                    return false;
                }

                var folder = Directory.CreateDirectory(movieName).FullName;
                var state = new RecordingState(cameraName, folder);
                var timer = new Timer(RecordNextFrame, state, Timeout.Infinite, Timeout.Infinite);
                state.Timer = timer;
                m_recordings.Add(cameraName, timer);
                timer.Change(TimeSpan.Zero, RecordingPeriod);
            }

            Log.LogInformation(SourceName, $"Recording camera '{cameraName}' to '{movieName}'.");
            return true;
        }

        public bool EndRecording(string cameraName)
        {
            Timer timer;
            lock (m_recordings)
            {
                if (cameraName == null || !m_recordings.TryGetValue(cameraName, out timer))
                {
                    return false;
                }

                m_recordings.Remove(cameraName);
            }

            using (var stopped = new ManualResetEvent(false))
            {
                timer.Dispose(stopped);
                stopped.WaitOne(TimeSpan.FromSeconds(5));
            }

            Log.LogInformation(SourceName, $"Recording of camera '{cameraName}' ended.");
            return true;
        }

        public bool StartSavingPlateInfo(string cameraName, string folderName)
        {
            if (!CanStart(cameraName, folderName))
            {
                return false;
            }

            lock (m_plateInfoFolders)
            {
                if (m_plateInfoFolders.ContainsKey(cameraName))
                {
                    return false;
                }

                m_plateInfoFolders.Add(cameraName, Directory.CreateDirectory(folderName).FullName);
            }

            Log.LogInformation(SourceName, $"Saving the plates of camera '{cameraName}' to '{folderName}'.");
            return true;
        }

        public bool EndSavingPlateInfo(string cameraName)
        {
            lock (m_plateInfoFolders)
            {
                return cameraName != null && m_plateInfoFolders.Remove(cameraName);
            }
        }

        private bool CanStart(string cameraName, string folderName)
        {
            try
            {
                return !string.IsNullOrEmpty(cameraName) && !string.IsNullOrEmpty(folderName) &&
                       PlateReader != null && PlateReader.GetCameraInfo(cameraName) != null;
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, $"Camera '{cameraName}' cannot be checked", ex);
                return false;
            }
        }

        private void EndAllRecordings()
        {
            List<string> cameras;
            lock (m_recordings)
            {
                cameras = m_recordings.Keys.ToList();
            }

            cameras.ForEach(c => EndRecording(c));
            lock (m_plateInfoFolders)
            {
                m_plateInfoFolders.Clear();
            }
        }

        private void RecordNextFrame(object recordingState)
        {
            var state = (RecordingState)recordingState;
            if (!Monitor.TryEnter(state))
            {
                return;
            }

            try
            {
                var image = new RawImage();
                if (PlateReader == null || !PlateReader.GetNewLastImage(state.CameraName, ref image, state.LastTimeStamp) ||
                    image?.Data == null || image.TimeStamp <= state.LastTimeStamp)
                {
                    return;
                }

                state.LastTimeStamp = image.TimeStamp;
                state.FrameCount++;
                File.WriteAllBytes(Path.Combine(state.Folder, state.FrameCount.ToString("D6", CultureInfo.InvariantCulture) + ".jpg"), Jpeg(image));
            }
            catch (Exception ex)
            {
                Log.LogWarning(SourceName, $"A frame of camera '{state.CameraName}' could not be recorded", ex);
            }
            finally
            {
                Monitor.Exit(state);
            }
        }

        /// <summary>
        /// Writes the plate to the folder of each camera of the plate that saves plate info.
        /// </summary>
        private void SavePlateInfo(ILicensePlate bestPlate)
        {
            List<string> folders;
            lock (m_plateInfoFolders)
            {
                folders = m_plateInfoFolders.Where(p => p.Key == bestPlate.LprCameraName || p.Key == bestPlate.ContextCameraName)
                                            .Select(p => p.Value).Distinct().ToList();
            }

            foreach (var folder in folders)
            {
                try
                {
                    var name = Path.Combine(folder, bestPlate.TimeStamp.ToString("yyyyMMdd'T'HHmmssfff", CultureInfo.InvariantCulture) + "_" +
                                                    string.Concat((bestPlate.LprRead ?? string.Empty).Split(Path.GetInvalidFileNameChars())));
                    var info = new
                    {
                        bestPlate.Guid,
                        bestPlate.LprRead,
                        bestPlate.TimeStamp,
                        bestPlate.LprCameraName,
                        bestPlate.ContextCameraName,
                        bestPlate.LongitudeX,
                        bestPlate.LatitudeY,
                        CustomFields = bestPlate.CustomFieldsDictionary?.ToDictionary(f => f.Key, f => f.Value.Value)
                    };
                    File.WriteAllText(name + ".json", JsonConvert.SerializeObject(info, Formatting.Indented));
                    if (bestPlate.LprSubImage?.Data != null)
                    {
                        File.WriteAllBytes(name + "_lpr.jpg", Jpeg(bestPlate.LprSubImage));
                    }

                    if (bestPlate.ContextImage?.Data != null)
                    {
                        File.WriteAllBytes(name + "_context.jpg", Jpeg(bestPlate.ContextImage));
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning(SourceName, $"The plate info of '{bestPlate.LprRead}' could not be saved to '{folder}'", ex);
                }
            }
        }

        private static byte[] Jpeg(RawImage image)
        {
            if (!image.IsCompressed)
            {
                image = new RawImage(image);
                using (var compressor = new ImageCompressor())
                {
                    compressor.Compress(image, ImageFormat.Jpeg);
                }
            }

            return image.Size > 0 && image.Size < image.Data.Length ? image.Data.Take(image.Size).ToArray() : image.Data;
        }

        private sealed class RecordingState
        {
            public RecordingState(string cameraName, string folder)
            {
                CameraName = cameraName;
                Folder = folder;
            }

            public string CameraName { get; }

            public string Folder { get; }

            public Timer Timer { get; set; }

            public DateTime LastTimeStamp { get; set; }

            public int FrameCount { get; set; }
        }
    }
}
