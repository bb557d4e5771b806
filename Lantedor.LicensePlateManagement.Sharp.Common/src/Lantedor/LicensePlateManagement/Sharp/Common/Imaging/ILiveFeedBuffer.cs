/*
 * Live feed buffer that lists feed info for all cameras or for one camera chosen by name.
 */
using System;
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Sharp.Common.Entities;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Imaging
{
    public interface ILiveFeedBuffer : IDisposable
    {
        IEnumerable<ImageFeedInfo> FeedInfo { get; }
        ImageFeedInfo GetImageFeedInfo(string selectedCameraName);
    }
}
