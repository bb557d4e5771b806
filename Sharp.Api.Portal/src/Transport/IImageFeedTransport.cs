using System;
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Transport
{
    /// <summary>
    /// Carries the image feed to its subscriber (an http multipart stream or the ImageFeedHub clients).
    /// </summary>
    public interface IImageFeedTransport : IDisposable
    {
        void Send(List<ImageFeedInfo> imageFeedInfos);

        void DownloadProgression(string token, long count, bool completing, bool completed);
    }
}
