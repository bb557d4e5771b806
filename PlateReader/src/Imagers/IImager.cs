using System;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;

namespace Lantedor.LicensePlateManagement.PlateReader.Imagers
{
    /// <summary>
    /// This interface expose the necessary operations of a camera system
    /// 
    /// Start: Start the imagers
    /// CreateCamera: Create a camera and initialize it
    /// </summary>
    internal interface IImager:IDisposable
    {
        /// <summary>
        /// Create a camera and initialize it, this camera will be ready
        /// </summary>
        /// <param name="cameraSetting">This camera setting will be load to the camera</param>
        /// <returns>The created camera</returns>
        Camera CreateCamera(CameraSetting cameraSetting);

        /// <summary>
        /// Start the imagers
        /// </summary>
        void Start();
    }
}
