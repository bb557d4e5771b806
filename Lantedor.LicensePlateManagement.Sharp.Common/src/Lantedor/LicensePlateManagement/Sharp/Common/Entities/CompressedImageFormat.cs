/*
 * Names the MIME types for compressed images: PNG for lossless and JPEG for lossy output. Because
 * they are const, their values are compiled into calling code.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    public class CompressedImageFormat
    {
        /// <summary>
        /// The MIME type for the lossless compression format, Portable Network Graphics (PNG).
        /// </summary>
        public const string Lossless = "image/png";

        /// <summary>
        /// The MIME type for the lossy compression format, JPEG.
        /// </summary>
        public const string Lossy = "image/jpeg";
    }
}
