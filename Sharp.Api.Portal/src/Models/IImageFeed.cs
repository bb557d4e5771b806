using System;
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Transport;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models
{
    /// <summary>
    /// The image feed pushed to one transport (implemented by ImageFeed).
    /// </summary>
    public interface IImageFeed : IDisposable
    {
        IImageFeedTransport Transport { get; }

        long BestReadCounter { get; set; }

        void RestartFeeds();

        void StopFeeds();

        void UnsubscribeFromAllImageFeeds();

        void UpdateSubscription(IDictionary<string, ImageFeedType> cameraFeeds,
            bool useLosslessCompression, string filterAccordingToExposureInfoExtra, IImageFeedTransport transport = null);
    }
}
