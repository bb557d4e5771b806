namespace Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Models
{
    using System;
    using Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Streaming;

    /// <summary>
    /// Collects the read streamers of all active and running streams.
    /// </summary>
    public interface IReadStreamersManager : IDisposable
    {
        /// <summary>
        /// Registers a read streamer. If a streamer exists then return the old streamer instead.
        /// </summary>
        /// <param name="cameraId">The camera Id.</param>
        /// <param name="discardImages">If true the images won't be included in the streaming data.</param>
        /// <param name="cropLprImage"> If true LPR image will be the cropped image.</param>
        /// <returns>If a streamer exists returns the old streamer. If not returns the new streamer.</returns>
        ReadStreamer RegisterStreamer(uint cameraId, bool discardImages, bool cropLprImage);
    }
}
