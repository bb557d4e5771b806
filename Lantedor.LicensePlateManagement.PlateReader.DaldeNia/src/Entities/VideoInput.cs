using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging;
using QualaZo.Common.Objects.PlateReader.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.DaldeNia.Entities
{
    /// <summary>
    /// A camera of the plate reader seen as a video input; without a camera the input is disabled.
    /// </summary>
    public class VideoInput : Entity, IVideoInput
    {
        private const int DefaultMaxFrameRate = 30;

        private readonly CameraInfo m_cameraInfo;
        private readonly IPlateReaderManager m_plateReaderManager;

        public VideoInput(int entityNumber)
            : base(entityNumber)
        {
            Name = $"Video input {entityNumber}";
        }

        public VideoInput(int entityNumber, CameraInfo cameraInfo, IPlateReaderManager plateReaderManager)
            : base(entityNumber)
        {
            m_cameraInfo = cameraInfo;
            m_plateReaderManager = plateReaderManager;
            Name = cameraInfo.Name;
        }

        public bool Enabled => m_cameraInfo != null && m_plateReaderManager.PlateReader.GetCameraEnabled(m_cameraInfo.Name);

        public int MaxFrameRate => DefaultMaxFrameRate;

        public string Name { get; }

        /// <summary>
        /// Fills the image with the camera's last frame, compressed to JPEG when a compressor is given.
        /// </summary>
        public void GetImage(RawImage rawImage, ImageCompressor imageCompressor)
        {
            if (m_cameraInfo == null)
            {
                return;
            }

            m_plateReaderManager.PlateReader.GetLastImage(m_cameraInfo.Name, rawImage);
            imageCompressor?.Compress(rawImage, System.Drawing.Imaging.ImageFormat.Jpeg);
        }
    }
}
