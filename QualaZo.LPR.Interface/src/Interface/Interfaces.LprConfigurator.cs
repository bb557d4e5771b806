using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

namespace QualaZo.LPR.Interface
{
    [ComVisible(false)]
    public interface ILprConfigurator
    {
        /// <summary>
        /// Tests the provided region of interest against the requirements of the lpr engine to see if the lpr engine would accept it or not.
        /// </summary>
        /// <param name="imageWidth">The width of the images being processed by the LPR engine.</param>
        /// <param name="imageHeight">The height of the images being processed by the LPR engine.</param>
        /// <param name="roiCoordinates">The coordinates defining the region of interest to validate.</param>
        /// <returns>Whether or not the region of interest is acceptable to the lpr engine.</returns>
        bool IsRegionOfInterestValid(int imageWidth, int imageHeight, IEnumerable<Point> roiCoordinates);

        /// <summary>
        /// Configures the region of interest for the LPR engine.
        /// </summary>
        /// <param name="cameraId">The camera index for the ROI to be set</param>
        /// <param name="roiCoordinates">The coordinates defining the region of interest to validate.</param>
        void SetRegionOfInterest(int cameraId, IEnumerable<Point> roiCoordinates);

        /// <summary>
        /// Configures the regions of interest for the LPR engine.
        /// </summary>
        /// <param name="cameraId">The camera index for the ROI to be set</param>
        /// <param name="regions">The regions defining the region of interest to validate.</param>
        void SetNamedRegionOfInterest(int cameraId, NamedRegions regions);

        /// <summary>
        /// Determines the NamedRegions based on DualLaneOptions for use with SetNamedRegionOfInterest.
        /// </summary>
        /// <param name="options">Position of lanes in image.</param>
        /// <param name="roiCoordinates">The coordinates defining the region of interest to validate.</param>
        /// <param name="imageWidth">The width of the images being processed by the LPR engine.</param>
        /// <param name="imageHeight">The height of the images being processed by the LPR engine.</param>
        /// <returns>NamedRegions of DualLaneOption.</returns>
        NamedRegions DualLaneRegions(DualLaneOptions options, IEnumerable<Point> roiCoordinates, int imageWidth, int imageHeight);

        /// <summary>
        /// Sets a series of parameters to values that are appropriate for the given location/circumstances
        /// 
        ///Negative fields don't enter in the background subtraction and tell the camera to use autoIris
        ///Various plate intensities and contrasts (ranges implemented in LPR)
        ///wide ranges of exposures
        ///Weak background removal; since a LOT of reads miss plates that appear badly in the foreground, we make the Background subtraction much less apt to eliminate images from the foreground
        ///Low threshold to avoid missing images
        /// </summary>
        void SetParkingApplication();

        /// <summary>
        /// Configures the exposure range that the LPR client should use.
        /// </summary>
        /// <param name="cameraId">The camera index for the exposure to be set.</param>
        /// <param name="minExposureIndex">The minimum exposure index</param>
        /// <param name="maxExposureIndex">The maximum exposure index</param>
        void SetExpositionParameters(int cameraId, int minExposureIndex, int maxExposureIndex);

        /// <summary>
        /// Configures the background subtraction setting.  Get/Set
        /// </summary>
        bool BackgroundSubtraction { get; set; }

        /// <summary>
        /// The directory where logs that are being captured will be saved.  Read/Write
        /// </summary>
        string LogDirectory { get; set; }

        /// <summary>
        /// Provides information about the types of plates the LPR engine is configured to read. Readonly
        /// </summary>
        string PlateReflectivity { get; }

        /// <summary>
        /// Indicates whether or not the LPR dll has the ability to differentiate between severely similar plates.  Readonly
        /// </summary>
        bool SeverePlateSimilarity { get; }

        /// <summary>
        /// Gets the list of OCR replacement patterns such as A->4 and K->X used by the reading logic.  Readonly
        /// </summary>
        string[] AnsiOcrEquivalents { get; }
    }
}
