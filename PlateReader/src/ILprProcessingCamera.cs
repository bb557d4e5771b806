/*
 * A camera contract that takes images to start LPR, reports when too busy, and signals
 * relinquished images.
 */
using System;
using QualaZo.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    internal interface ILprProcessingCamera
    {
        bool IsTooBusy { get; }

        event EventHandler<ImagesForAnalytics> ObjectRelinquished;

        void BeginLpr(ImagesForAnalytics imagesForAnalytics);
    }
}
