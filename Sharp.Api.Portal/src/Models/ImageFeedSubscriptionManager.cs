using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Services;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Services.ImageCapture;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Transport;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models
{
    /// <summary>
    /// The process's one image feed (registered single instance): keeps the current subscription and hands
    /// it on to the feed with the transport the last client configured (ImageFeedController's http stream,
    /// ImageFeedHub's clients), and registers, downloads and stops the one image capture at a time, whose
    /// progression goes out through the same transport.
    /// </summary>
    public class ImageFeedSubscriptionManager : IImageFeedSubscriptionManager, IDisposable
    {
        private readonly object m_lock = new object();
        private readonly IHardwareConfiguration m_hardwareConfiguration;
        private readonly ImageFeed m_imageFeed;
        private ImageCaptureManager m_captureManager;
        private CaptureParams m_capture;
        private IDictionary<string, ImageFeedType> m_subscriptions = new Dictionary<string, ImageFeedType>();
        private bool m_useLosslessCompression;
        private string m_filterAccordingToExposureInfoExtra;

        public ImageFeedSubscriptionManager(IPlateReaderManager plateReaderManager, IHardwareConfiguration hardwareConfiguration)
        {
            m_hardwareConfiguration = hardwareConfiguration;
            m_imageFeed = new ImageFeed(plateReaderManager);
        }

        public IImageFeed ImageFeed => m_imageFeed;

        public ICollection<string> Subscriptions
        {
            get
            {
                lock (m_lock)
                {
                    return m_subscriptions.Keys.ToList();
                }
            }
        }

        public void ConfigureImageFeed(IImageFeedTransport transport)
        {
            lock (m_lock)
            {
                m_imageFeed.UpdateSubscription(m_subscriptions, m_useLosslessCompression, m_filterAccordingToExposureInfoExtra, transport);
            }
        }

        public void UpdateSubscription(IDictionary<string, ImageFeedType> subscriptions, bool useLosslessCompression, string filterAccordingToExposureInfoExtra = null)
        {
            lock (m_lock)
            {
                m_subscriptions = new Dictionary<string, ImageFeedType>(subscriptions ?? new Dictionary<string, ImageFeedType>());
                m_useLosslessCompression = useLosslessCompression;
                m_filterAccordingToExposureInfoExtra = filterAccordingToExposureInfoExtra;
                m_imageFeed.UpdateSubscription(m_subscriptions, useLosslessCompression, filterAccordingToExposureInfoExtra);
            }
        }

        public string RegisterImageCapture(IList<string> cameras, ImageFeedType feedType, int minutesToRecord)
        {
            lock (m_lock)
            {
                if (m_capture != null)
                {
                    return null;
                }

                if (m_captureManager == null)
                {
                    m_captureManager = new ImageCaptureManager(m_hardwareConfiguration as HardwareConfiguration, this);
                    m_captureManager.RecordingProgressing += OnRecordingProgressing;
                }

                m_capture = new CaptureParams(cameras, feedType, minutesToRecord, m_captureManager);
                return m_capture.Token;
            }
        }

        public bool DownloadCapturedImages(string token, HttpResponseMessage response)
        {
            var capture = Find(token);
            if (capture == null)
            {
                return false;
            }

            response.Content = new PushStreamContent((Action<Stream, HttpContent, TransportContext>)capture.OnStreamAvailable, new MediaTypeHeaderValue("application/zip"));
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment") { FileName = capture.Token };
            return true;
        }

        public bool StopImageCapture(string token)
        {
            var capture = Take(token);
            if (capture == null)
            {
                return false;
            }

            capture.StopImageCapture();
            return true;
        }

        public void Cancel(string token)
        {
            // Called when stopping failed writing the zip to the client: the download is gone.
            if (Take(token) != null && m_captureManager.CurrentState != ImageCaptureManager.State.Stopped)
            {
                m_captureManager.Cancel(true);
            }
        }

        public void Dispose()
        {
            m_captureManager?.Dispose();
            m_imageFeed.Dispose();
        }

        private CaptureParams Find(string token)
        {
            lock (m_lock)
            {
                return m_capture != null && m_capture.Token == token ? m_capture : null;
            }
        }

        private CaptureParams Take(string token)
        {
            lock (m_lock)
            {
                var capture = Find(token);
                if (capture != null)
                {
                    m_capture = null;
                }

                return capture;
            }
        }

        private void OnRecordingProgressing(object sender, ImageCaptureManager.RecordingArgs e)
        {
            m_imageFeed.Transport?.DownloadProgression(m_captureManager.Client?.Token, e.Count, e.Completing, e.Completed);
        }
    }
}
