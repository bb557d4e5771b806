/*
 * Abstract base for simulated cameras that replay a fixed-length image sequence. Subclasses supply
 * the frame count, frame rate, image sizes and the current image for each camera. The base class
 * keeps the shared frame position and timestamp, and GoNext advances both together. LoadImage
 * turns an image file into a RawImage that carries a given stamp.
 */
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging;
// System.Drawing has an ImageConverter too: this one turns bitmaps into camera pixels.
using ImageConverter = Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging.ImageConverter;
using System;
using System.Drawing;
using System.IO;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    internal abstract class SimulationImages
    {
        public abstract float Fps { get; }

        // The first frame has index 0 (GoNext numbers the next ones).
        protected ImageStamp CurrentImageStamp { get; private set; } = new ImageStamp(DateTime.UtcNow, DateTime.UtcNow - new DateTime(2000, 1, 1), 0L, true);

        protected int CurrentIndexInSequence { get; private set; }

        protected abstract int Count { get; }

        public abstract Size GetContextImageSize();

        public abstract RawImage GetCurrentImageContext(int exposureIndex);

        public abstract RawImage GetCurrentImageLpr(int exposureIndex);

        public abstract Size GetLprImageSize();


        /// <summary>
        /// The stamp's index keeps growing while the sequence position wraps. With Count 3,
        /// successive calls give positions 1, 2, 0, 1 and stamp indexes 1, 2, 3, 4. When Count is
        /// zero or less, the position resets to 0 on every call.
        /// </summary>
        public void GoNext()
        {
            var now = DateTime.UtcNow;
            CurrentImageStamp = new ImageStamp(now, now - new DateTime(2000, 1, 1),
                                               CurrentImageStamp.IndexStamp + 1, true);
            CurrentIndexInSequence++;

            if (CurrentIndexInSequence >= Count)
            {
                CurrentIndexInSequence = 0;
            }
        }

        /// <summary>
        /// Returns null, after showing a message, when the file is missing, and also returns null
        /// when the decoded image is not a Bitmap. Image.FromFile still throws for a file it cannot
        /// decode.
        /// </summary>
        protected RawImage LoadImage(string path, ImageStamp imageStamp, int exposureIndex, bool forceToGrayscale)
        {
            if (!File.Exists(path))
            {
                PlateReader.MessageBox(string.Format("File missing : {0}", path));
                return null;
            }

            //Load image file
            if (!(Image.FromFile(path) is Bitmap bitmap))
            {
                return null;
            }

            //Convert image file to raw image
            IImage drawableImageForegroundImage = forceToGrayscale ? ImageConverter.ConvertBitmapToGrayScale(bitmap) : ImageConverter.ConvertBitmapToNV12(bitmap);

            // The format tag must match the converter chosen just above, or the pixel data would
            // be read with the wrong layout.
            var format = forceToGrayscale ? ImageColorFormat.GreyScale : ImageColorFormat.NV12;

            var rawImage = new RawImage(drawableImageForegroundImage.Width, drawableImageForegroundImage.Height, format, drawableImageForegroundImage.Data, false, imageStamp) { ExposureIndex = exposureIndex };

            return rawImage;
        }

        protected enum SimulatorCameraType
        {
            LprCamera,
            ContextCamera,
            ExternalCamera
        }
    }
}
