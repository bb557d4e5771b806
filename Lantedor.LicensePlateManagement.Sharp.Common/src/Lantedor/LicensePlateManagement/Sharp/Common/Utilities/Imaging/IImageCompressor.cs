/*
 * Disposable compressor that takes a RawImage and a target System.Drawing ImageFormat; Compress
 * returns no value.
 */
using QualaZo.Common.Objects.PlateReader.Interface;
using System;
using System.Drawing.Imaging;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging
{
    public interface IImageCompressor : IDisposable
    {
        void Compress(RawImage rawImage, ImageFormat imageFormat);
    }
}
