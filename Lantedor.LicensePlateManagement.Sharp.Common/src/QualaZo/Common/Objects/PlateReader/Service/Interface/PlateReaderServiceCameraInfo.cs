/*
 * Describes one camera of the plate reader service as a data contract: its name, purpose, sensor
 * size, colour and recording flags, exposures, and the context and tire cameras tied to it. Every
 * setter is private, so values are fixed by the constructor or by deserialization. Width and
 * Height mirror SizeX and SizeY rather than holding separate data, and Name and VideoPath never
 * return null. IExtensibleDataObject keeps members unknown to this contract in ExtensionData, so
 * they survive a read-and-resend round trip.
 */
using System.Runtime.Serialization;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
    /// <summary>
    /// A contract defining a plate reader service camera.
    /// </summary>
    [DataContract]
    [KnownType(typeof(PlateReaderServiceCameraPurposeType))]
    public class PlateReaderServiceCameraInfo : IExtensibleDataObject
    {
        #region Data

        /// <summary> Name of the LPR camera associated to the Context.</summary>
        protected string m_name;

        /// <summary>
        /// Cache for Height that only holds the last value read, because the getter overwrites it
        /// with SizeY.
        /// </summary>
        private int m_height;

        /// <summary>
        /// Cache for Width, overwritten with SizeX whenever Width is read.
        /// </summary>
        private int m_width;
        #endregion Data

        #region Properties

        /// <summary>
        /// Gets the name of the camera where the context image was captured.
        /// </summary>
        /// <value>The name of the context camera.</value>
        [DataMember]
        public string ContextCameraName { get; private set; }

        /// <summary>
        /// Gets the exposures used for the images that are acquired and processed by this camera.
        /// </summary>
        [DataMember]
        public double[] Exposures { get; private set; }

        /// <summary>
        /// Gets or sets the extension data.
        /// </summary>
        /// <value>The extension data for serialization / deserialization.</value>
        public ExtensionDataObject ExtensionData { get; set; }

        /// <summary>
        /// Gets the height of the camera.
        /// </summary>
        /// <value> The height.</value>
        [DataMember]
        public int Height
        {
            get
            {
                // Height is derived from SizeY on every read, so a Height received in a message
                // lands only in m_height and is replaced here; a camera built with sizeY 480
                // always reports Height 480.
                m_height = SizeY;
                return m_height;
            }
            // The private setter lets the serializer assign the member, but it does not change
            // what the getter returns.
            private set
            {
                m_height = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is colour.
        /// </summary>
        /// <value> <c>true</c> if this instance is colour; otherwise, <c>false</c> .</value>
        [DataMember]
        public bool IsColour { get; private set; }

        /// <summary>
        /// Gets if camera is recording.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is recording; otherwise, <c>false</c> .
        /// </value>
        [DataMember]
        public bool IsRecording { get; private set; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value> The name.</value>
        [DataMember]
        public string Name
        {
            get
            {
                // Returns an empty string when no name was given, so callers can compare or format
                // Name without a null check.
                return m_name ?? string.Empty;
            }
            private set
            {
                m_name = value;
            }
        }

        /// <summary>
        /// Gets the purpose of the camera.
        /// </summary>
        /// <value> The purpose of the camera.</value>
        [DataMember]
        public PlateReaderServiceCameraPurposeType Purpose { get; private set; }

        /// <summary>
        /// Gets the sizeX of the camera.
        /// </summary>
        /// <value> The sizeX of the camera.</value>
        [DataMember]
        public int SizeX { get; private set; }

        /// <summary>
        /// Gets the sizeY of the camera.
        /// </summary>
        /// <value> The sizeY of the camera.</value>
        [DataMember]
        public int SizeY { get; private set; }

        ///<summary>
        /// Gets the name of the camera used to acquire the tire images.
        /// If this Camera is the tire subcamera, it will be the same as its ContextCameraName.
        /// If this Camera is the LPR subcamera, it will be the tire camera associated with it.
        /// </summary>
        /// <value>The name of the tire camera associated with the LprCameraName.</value>
        [DataMember]
        public string TireCameraName { get; private set; }

        /// <summary>
        /// Gets the video path if the camera is recording.
        /// </summary>
        /// <value>Full path to video file on the server. Only valid when recording is enabled.</value>
        [DataMember]
        public string VideoPath
        {
            get
            {
                // The constructor never sets m_videoPath; it gets a value only through
                // deserialization, which does not run field initializers, so this null check keeps
                // an absent member from surfacing as null.
                return m_videoPath ?? string.Empty;
            }
            private set
            {
                m_videoPath = value;
            }
        }

        /// <summary>
        /// Gets the width of the camera.
        /// </summary>
        /// <value> The width.</value>
        [DataMember]
        public int Width
        {
            get
            {
                // Same rule as Height: Width always equals SizeX, for example 640 for a camera
                // built with sizeX 640.
                m_width = SizeX;
                return m_width;
            }
            private set
            {
                m_width = value;
            }
        }

        #endregion Properties

        /// <summary> The video path.</summary>
        protected string m_videoPath = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlateReaderServiceCameraInfo"/> class.
        /// </summary>
        /// <param name="name"> Name of the camera.</param>
        /// <param name="purpose"> The purpose.</param>
        /// <param name="sizeX"> Size in the camera's X direction.</param>
        /// <param name="sizeY"> Size in the camera's Y direction.</param>
        /// <param name="isColor"> if set to <c>true</c>  if the camera is color.</param>
        /// <param name="isRecording"> if set to <c>true</c>  if the camera is recording.</param>
        /// <param name="contextCameraName"> Name of the context camera.</param>
        /// <param name="tireCameraName"> Name of the tire camera associated with the cameraName parameter.</param>
        /// <param name="exposures"> Exposure values that will be used by the camera to acquire images.</param>
        public PlateReaderServiceCameraInfo(string name, PlateReaderServiceCameraPurposeType purpose, int sizeX, int sizeY, bool isColor, bool isRecording,
            string contextCameraName, string tireCameraName, double[] exposures)
        {
            // The name goes straight into the field; a null name is kept and becomes an empty
            // string only through the Name getter.
            m_name = name;
            Purpose = purpose;
            SizeX = sizeX;
            SizeY = sizeY;
            IsColour = isColor;
            IsRecording = isRecording;
            ContextCameraName = contextCameraName;
            TireCameraName = tireCameraName;
            // The array is stored by reference, so later changes the caller makes to it show
            // through Exposures.
            Exposures = exposures;
        }
    }
}
