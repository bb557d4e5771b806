using System;

namespace Lantedor.LicensePlateManagement.PlateReader.Extensions.Common
{
    /// <summary>
    /// Specify which image(s) to provide to plate reader extension
    /// </summary>
    [Flags]
    public enum Images
    {
        /// <summary>
        /// No image. Best practice is to set this when other format than JPEG image is used, as it won't be used.
        /// </summary>
        None = 0,

        /// <summary>
        /// The plate-context image, usually the full-frame processed by plate reader.
        /// </summary>
        Context = 1,

        /// <summary>
        /// The cropped image of the license plate location.
        /// </summary>
        Lpr = 2,
    }
}
