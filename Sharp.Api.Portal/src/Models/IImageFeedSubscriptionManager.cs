using System.Collections.Generic;
using System.Net.Http;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Transport;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models
{
    /// <summary>
    /// Holds the process's image feed, its subscriptions and transport, and the image capture.
    /// </summary>
    public interface IImageFeedSubscriptionManager
    {
        IImageFeed ImageFeed { get; }

        /// <summary>
        /// The names of the cameras of the current subscription.
        /// </summary>
        ICollection<string> Subscriptions { get; }

        void ConfigureImageFeed(IImageFeedTransport transport);

        void UpdateSubscription(IDictionary<string, ImageFeedType> subscriptions, bool useLosslessCompression, string filterAccordingToExposureInfoExtra = null);

        /// <summary>
        /// Registers a capture and returns its token, or null while another capture is registered.
        /// </summary>
        string RegisterImageCapture(IList<string> cameras, ImageFeedType feedType, int minutesToRecord);

        bool DownloadCapturedImages(string token, HttpResponseMessage response);

        bool StopImageCapture(string token);

        void Cancel(string token);
    }
}
