using Lantedor.LicensePlateManagement.Sharp.Common.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Positioning;

namespace QualaZo.Common.Objects.PlateReader.Interface
{
    /// <summary>
    /// Interface for local plate reader functions.
    /// </summary>
    public interface ILocalPlateReader
    {
        //// Methods

        ////-----------------------------

        /// <summary>
        /// Gets the images reader of a camera.
        /// </summary>
        /// <param name="pCameraName">Name of the camera</param>
        /// <returns>Images reader of the camera.</returns>
        ICameraImagesReader GetCamera(string pCameraName);
    }
}
