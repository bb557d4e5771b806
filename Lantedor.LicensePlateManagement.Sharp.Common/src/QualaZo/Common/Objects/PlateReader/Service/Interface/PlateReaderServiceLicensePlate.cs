/*
 * Carries one plate read as a data contract: the read text and state, when and by which LPR and
 * context cameras it was made, the plate's and the context region's bounds in the original frame,
 * the LPR, LPR sub and context images, and optional custom fields. The full constructor fills
 * everything from a recognition result. The three-argument constructor sets only the time and
 * camera names and leaves the images as empty raw images. The parameterless one serves
 * deserialization. After construction only ContextImage, SourceUrl, State,
 * ContextImageAssociationReliable and, through UpdateLprImage, the LPR image can change.
 */
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using System.Runtime.Serialization;
using System;
using System.Collections.Generic;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
    /// <summary> A license plate. </summary>
    [DataContract]
    public class PlateReaderServiceLicensePlate : IExtensibleDataObject
    {
        /// <summary>
        /// These initializers give every image slot an empty raw image, so a plate built by the
        /// short constructors never returns a null image. Deserialization does not run field
        /// initializers, so a deserialized plate holds whatever images the message carried.
        /// </summary>
        private PlateReaderServiceRawImage _contextImage = new PlateReaderServiceRawImage();
        private PlateReaderServiceRawImage _lprImage = new PlateReaderServiceRawImage();
        private PlateReaderServiceRawImage _lprSubImage = new PlateReaderServiceRawImage();

        /// <summary> Gets the position of the bottom</summary>
        /// <value>
        /// The bottom.
        /// </value>
        [DataMember]
        public int Bottom { get; private set; }

        /// <summary>  The bottom of the context image in which the plate was found.</summary>
        /// <value>
        /// The context image.
        /// </value>
        [DataMember]
        public int ContextBottom { get; private set; }

        /// <summary> Gets the name of the context camera.</summary>
        /// <value>
        /// The name of the context camera.
        /// </value>
        [DataMember]
        public string ContextCameraName { get; private set; }

        /// <summary> Gets the context in which the plate was found.</summary>
        /// <value>
        /// The context image.
        /// </value>
        [DataMember]
        public PlateReaderServiceRawImage ContextImage
        {
            get => _contextImage;
            // ContextImage is the only image property with a public setter, so the context image
            // can be swapped after the plate is built.
            set => _contextImage = value;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [context image association reliable].
        /// </summary>
        /// <value>
        /// <c>true</c> if [context image association reliable]; otherwise, <c>false</c>.
        /// </value>
        [DataMember(IsRequired = false)]
        public bool ContextImageAssociationReliable { get; set; }

        /// <summary> The left of the context image in which the plate was found.</summary>
        /// <value>
        /// The context image.
        /// </value>
        [DataMember]
        public int ContextLeft { get; private set; }

        /// <summary> The right of the context image in which the plate was found.</summary>
        /// <value>
        /// The context image.
        /// </value>
        [DataMember]
        public int ContextRight { get; private set; }

        /// <summary> The top of the context image in which the plate was found.</summary>
        /// <value>
        /// The context image.
        /// </value>
        [DataMember]
        public int ContextTop { get; private set; }

        /// <summary>
        /// Gets the custom fields of this license plate defined by a third party application at plate recognition time.
        /// </summary>
        [DataMember(IsRequired = false)]
        public Dictionary<string, string> CustomFields { get; private set; }

        /// <summary> Gets/sets the extension data.</summary>
        /// <value>
        /// The extension data.
        /// </value>
        public ExtensionDataObject ExtensionData { get; set; }

        /// <summary> Gets the left position</summary>
        /// <value>
        /// The left.
        /// </value>
        [DataMember]
        public int Left { get; private set; }

        /// <summary> Gets the name of the lp camera.</summary>
        /// <value>
        /// The name of the lp camera.
        /// </value>
        [DataMember]
        public string LprCameraName { get; private set; }

        /// <summary> Gets the LPR image.</summary>
        /// <value>
        /// The LPR image.
        /// </value>
        [DataMember]
        public PlateReaderServiceRawImage LprImage
        {
            get => _lprImage;
            private set => _lprImage = value;
        }

        /// <summary> Gets the representation of the LPR image.</summary>
        /// <value>
        /// The lpr image rep.
        /// </value>
        [DataMember]
        private PlateReaderServiceRawImage LprBinaryImage
        {
            // The member stays in the contract under this name but carries nothing: serialization
            // always writes null, and any value received is discarded.
            set { }
            get => null;
        }

        /// <summary> Gets the LPR read.</summary>
        /// <value>
        /// The LPR read.
        /// </value>
        [DataMember]
        public string LprRead { get; private set; }

        /// <summary> LPR sub iimage, from exposure compensated source.</summary>
        /// <value>
        /// The LPR image.
        /// </value>
        [DataMember]
        public PlateReaderServiceRawImage LprSubImage
        {
            get => _lprSubImage;
            private set => _lprSubImage = value;
        }

        /// <summary> Gets the position of the right</summary>
        /// <value>
        /// The right.
        /// </value>
        [DataMember]
        public int Right { get; private set; }

        /// <summary> Url describing the source reading the plates such as the index of LPR cameras.</summary>
        /// <value>
        /// An IPv4 or IPv6 address.
        /// </value>
        [DataMember]
        public string SourceUrl { get; set; }

        /// <summary>
        /// Gets or sets the state for the license plate. The state is a concatenation of country-state
        /// that is compatible for abandonned vehicle alert and Omni.
        /// </summary>
        /// <value>The state of the license plate.</value>
        [DataMember]
        public string State { get; set; }

        /// <summary> Gets when the plate was read (represented using the UTC time).</summary>
        /// <value>
        /// The timestamp.
        /// </value>
        [DataMember]
        public DateTime Timestamp { get; private set; }

        /// <summary> Gets the top of the in which the plate was found.</summary>
        /// <value>
        /// The context image.
        /// </value>
        [DataMember]
        public int Top { get; private set; }

        /// <summary> Initializes a new instance of the <see cref="PlateReaderServiceLicensePlate"/> class.</summary>
        /// <param name="timestamp"> When the plate was read (represented using the UTC time).</param>
        /// <param name="lprRead"> The original / final and best LPR read.</param>
        /// <param name="sourceUrl"> Url describing the source reading the plates such as the index of LPR cameras.</param>
        /// <param name="lprCameraName"> Name of the LPR camera with which the plate was yielded.</param>
        /// <param name="contextCameraName"> Name of the context camera with which the context was yielded.</param>
        /// <param name="left"> The plate's left in the original frame, including FOV cropping.</param>
        /// <param name="right"> The plate's right in the original frame, including FOV cropping.</param>
        /// <param name="top"> The plate's top in the original frame, including FOV cropping.</param>
        /// <param name="bottom"> The plate's bottom in the original frame, including FOV cropping.</param>
        /// <param name="contextLeft"> The context image's left in the original frame, including FOV cropping.</param>
        /// <param name="contextRight">The context image's right in the original frame, including FOV cropping.</param>
        /// <param name="contextTop"> The context image's top in the original frame, including FOV cropping.</param>
        /// <param name="contextBottom"> The context image's bottom in the original frame, including FOV cropping.</param>
        /// <param name="lprImage"> LPR Image.</param>
        /// <param name="contextImage"> Context Image.</param>
        /// <param name="lprSubImage"> Sub image of the LPR Image.</param>
        /// <param name="customFields"> The custom field to assign to the created license plate.</param>
        public PlateReaderServiceLicensePlate(DateTime timestamp, string lprRead, string sourceUrl, string lprCameraName, string contextCameraName, int left, int right,
            int top, int bottom, int contextLeft, int contextRight, int contextTop, int contextBottom, PlateReaderServiceRawImage lprImage,
            PlateReaderServiceRawImage contextImage, PlateReaderServiceRawImage lprSubImage, Dictionary<string, QualaZo.LPR.Interface.CustomField> customFields)
        {
            // The timestamp is stored as passed with no conversion, so the caller must already
            // supply UTC.
            Timestamp = timestamp;
            LprRead = lprRead;
            LprCameraName = lprCameraName;
            SourceUrl = sourceUrl;
            ContextCameraName = contextCameraName;
            // Plate and context bounds are taken as given; nothing checks that left is below right
            // or top below bottom.
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
            ContextLeft = contextLeft;
            ContextRight = contextRight;
            ContextTop = contextTop;
            ContextBottom = contextBottom;
            // The images are stored by reference, not copied, and a null argument replaces the
            // empty default, so an image property can be null after this constructor.
            _lprImage = lprImage;
            _contextImage = contextImage;
            _lprSubImage = lprSubImage;

            // When customFields is null, CustomFields stays null rather than empty, so readers
            // must check for null.
            if (customFields != null)
            {
                CustomFields = new Dictionary<string, string>();
                foreach (KeyValuePair<string, QualaZo.LPR.Interface.CustomField> customField in customFields)
                {
                    // Only the string Value of each CustomField is kept, and keys cannot collide
                    // because they come from a dictionary; an entry "Zone" whose CustomField value
                    // is "B" becomes "Zone" -> "B".
                    CustomFields.Add(customField.Key, customField.Value.Value);
                }
            }
        }

        /// <summary> Initializes a new instance of the <see cref="PlateReaderServiceLicensePlate"/> class.</summary>
        public PlateReaderServiceLicensePlate()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlateReaderServiceLicensePlate"/> class.
        /// </summary>
        /// <param name="timeStamp">
        /// When the plate was read (represented using the UTC time).
        /// </param>
        /// <param name="cameraName">Name of the camera.</param>
        /// <param name="contextCameraName">Name of the context camera.</param>
        public PlateReaderServiceLicensePlate(DateTime timeStamp, string cameraName, string contextCameraName)
        {
            // The images keep their empty defaults, every bound stays 0 and LprRead stays null, so
            // such a plate has camera names and a time but no geometry or read text.
            Timestamp = timeStamp;
            LprCameraName = cameraName;
            ContextCameraName = contextCameraName;
        }

        /// <summary> Updates the lpr image with the specified raw image.</summary>
        /// <param name="rawImage"> The raw image.</param>
        public void UpdateLprImage(PlateReaderServiceRawImage rawImage)
        {
            // The given image replaces the current one by reference; the previous image object is
            // left unmodified.
            _lprImage = rawImage;
        }

        /// <summary>
        /// This runs before any member is read, so a message that lacks the optional
        /// ContextImageAssociationReliable yields true instead of false; a message that carries the
        /// member overrides this default.
        /// </summary>
        [OnDeserializing]
        private void SetDefault(StreamingContext c)
        {
            ContextImageAssociationReliable = true;
        }
    }
}
