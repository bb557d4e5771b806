/*
 * Declares the synchronous LPR engine contract: turning an image or prepared arguments into an
 * ImageInfo, and setting per-camera regions of interest as points or named regions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace QualaZo.LPR.Interface
{

    /// <summary>
    /// ComVisible(false) keeps this interface out of COM exposure even though it carries a Guid.
    /// </summary>
    [ComVisible(false), Guid("F84E578B-BB58-4685-811A-E3D9EC597956")]
    public interface ILpr : IDisposable
    {
        /// <summary>
        /// This function creates a byte[] from an image and call Process.
        /// </summary>
        ImageInfo Process(QualaZo.Common.Utilities.ISimpleImage simpleImage);
        ImageInfo Process(LprArguments lprArguments);
        void SetRegionOfInterest(int cameraId, IEnumerable<Point> coordinates);
        void SetNamedRegionOfInterest(int cameraId, NamedRegions regions);

        string[] AnsiOcrEquivalents { get; }
        bool BackgroundSubtraction { get; set; }
        string ConfigScope { get; }
        void ChangeConfigScope(string configScope);
    }
}
