/*
 * Describes one client session of the plate reader service as a WCF data contract: the connecting
 * application and its version, camera orientation, source URL, SNTP port, session identifier,
 * start time, and the callback the service uses to push events back. Every property marked
 * DataMember travels with the contract. CurrentTireImagesStreamer has no DataMember attribute, so
 * the streamer feeding this client stays on the service side and is never serialized. The streamer
 * sends each image through this object's Callback, so Callback must be set before streaming
 * starts.
 */
using QualaZo.Common.Utilities;
using EnumUtility = QualaZo.Common.Utilities.EnumUtility;
using System;
using System.Runtime.Serialization;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
    /// <summary>
    /// A contract defining a client connecting to the plate reader.
    /// A client can now announce its version to the PlateReader service.
    /// </summary>
    [DataContract]
    public class PlateReaderClient
    {
        /// <summary>
        /// Gets or sets the type of the application from which this PlateReaderClient has connected.
        /// </summary>
        /// <value>
        /// The type of the application.
        /// </value>
        [DataMember]
        public ApplicationType Application { get; set; }

        /// <summary>
        /// Gets or sets the callback used to connect events and contracts with the derived class PlateReaderService.
        /// </summary>
        /// <value> The callback.</value>
        [DataMember]
        [System.ComponentModel.Browsable(false)]
        public IPlateReaderCallback Callback { get; set; }

        /// <summary>
        /// Gets or sets the camera orientation type.
        /// </summary>
        /// <value> The camera orientation.</value>
        [DataMember]
        public EnumUtility.CameraOrientationType CameraOrientation { get; set; }

        /// <summary>
        /// Gets or sets the name of the client.
        /// </summary>
        /// <value> The name of the client.</value>
        [DataMember]
        public string ClientName { get; set; }

        /// <summary>
        /// Gets or sets the current tire images streamer.
        /// Because he make a reference on the IPlateReaderCallback, which cannot be serialized, currently we cannot send the PlateReaderClient to the plate reader.
        /// So we need to exclude it from the serialization.
        /// </summary>
        public TireImagesStreamer CurrentTireImagesStreamer { get; set; }

        /// <summary>
        /// Gets or sets the patroller NTP port.
        /// </summary>
        [DataMember(IsRequired = false)]
        public int PatrollerSntpPort { get; set; }

        /// <summary>
        /// Gets or sets the session identifier used to differenciate client sessions.
        /// </summary>
        /// <value>The identifier of the session.</value>
        [DataMember]
        public string SessionId { get; set; }

        /// <summary>
        /// Gets or sets the source url of the source reading the plates such as the index of LPR cameras.
        /// </summary>
        /// <value> The source url.</value>
        [DataMember]
        public string SourceUrl { get; set; }

        /// <summary>
        /// Gets or sets the time this client started connecting to the plate reader service.
        /// </summary>
        [DataMember]
        public DateTime StartTime { get; set; }

        /// <summary>
        /// Gets or sets the version of this client.
        /// </summary>
        /// <value>The version.</value>
        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlateReaderClient"/> class.
        /// </summary>
        /// <param name="clientName">Name of the client.</param>
        /// <param name="version"> The version.</param>
        /// <param name="cameraOrientation"> The camera orientation.</param>
        /// <param name="application"> The application.</param>
        /// <param name="sourceUrl"> The source url.</param>
        /// <param name="patrollerSntpPort"> The patroller SNTP port.</param>
        public PlateReaderClient(string clientName, Version version, EnumUtility.CameraOrientationType cameraOrientation,
            ApplicationType application, string sourceUrl, int patrollerSntpPort)
        {
            // SessionId, StartTime and CurrentTireImagesStreamer are not set here, so they stay
            // null or DateTime.MinValue until the caller assigns them.
            ClientName = clientName;
            CameraOrientation = cameraOrientation;
            Application = application;
            SourceUrl = sourceUrl;
            // Only the major and minor components are kept, so a version 5.7.1234.0 is stored as
            // "5.7"; a null version throws here before PatrollerSntpPort is assigned.
            Version = version.ToString(2);
            // PatrollerSntpPort is optional on the wire (IsRequired = false), so a message from a
            // sender that omits it deserializes with port 0.
            PatrollerSntpPort = patrollerSntpPort;
        }
    }
}
