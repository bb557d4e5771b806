using QualaZo.Common.Utilities.Geometry;
using QualaZo.LPR.Interface;
using System;
using System.Drawing;
using System.Collections.Generic;

namespace QualaZo.Common.Objects.PlateReader.Interface
{
    public interface ILprAdapter : IDisposable
    {
        string PlateReflectivity { get; }

        bool SeverePlateSimilarity { get; }

        string[] AnsiOcrEquivalents { get; }

        int RecommendedResultQueueLength { get; }

        bool BackgroundSubtraction { get; set; }

        /// <summary>
        ///     Get the launcher given the camera number
        /// </summary>
        ILauncherAdapter GetLauncher(int cameraId, string cameraName, ILprToContext lprToContext);

        /// <returns>true if the region of interest coordinates are within bounds and form a valid polygon, false otherwise</returns>
        bool IsRegionOfInterestValid(int imageWidth, int imageHeight, IEnumerable<Point> roiCoordinates);

        bool IsMultiLaneSupportedForConfig(string configScope);
    }
}
