/*
 * Video input whose GetImage returns void, so the frame arrives in the caller's RawImage, produced
 * using the given ImageCompressor.
 */
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging;

namespace Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities
{
    public interface IVideoInput
    {
        bool Enabled { get; }

        int MaxFrameRate { get; }

        string Name { get; }

        void GetImage(RawImage rawImage, ImageCompressor imageCompressor);
    }
}
