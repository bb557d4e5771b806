namespace QualaZo.LPR.Interface.ReadStrategy.SpeedEstimation
{
    /// <summary>
    /// Information about a plate in an image that could be selected as a reference plate for pose calibration.
    /// </summary>
    public class CalibrationPlateInfo
    {
        #region Properties

        /// <summary>
        /// The already valid and assigned id of the plate.
        /// </summary>
        public int PlateId { get; set; }

        /// <summary>
        /// The number of the plate.
        /// </summary>
        public string PlateNumber { get; set; }

        /// <summary>
        /// The id of the plate to wait for associated to the plate.
        /// </summary>
        public int PlateToWaitForId { get; set; }

        /// <summary>
        /// The speed of the plate estimated from the images.
        /// </summary>
        public double? Speed { get; set; }

        /// <summary>
        /// The unit of the speed.
        /// </summary>
        public UnitOfMeasurementSpeed SpeedUnit { get; set; }

        /// <summary>
        /// The width or length of the plate estimated from the images.
        /// </summary>
        public double? Width { get; set; }

        /// <summary>
        /// The unit of the width or length.
        /// </summary>
        public UnitOfMeasurementLength WidthUnit { get; set; }

        /// <summary>
        /// The distance from the plate to the ground, in the middle of the plate.
        /// </summary>
        public double? DistanceToGround { get; set; }

        /// <summary>
        /// The unit of the distance to ground.
        /// </summary>
        public UnitOfMeasurementLength DistanceToGroundUnit { get; set; }

        /// <summary>
        /// The timestamp of the capture of one of the images of the plate.
        /// </summary>
        public System.DateTime TimeStamp { get; set; }

        /// <summary>
        /// The raw bytes of an image in which the plate is.
        /// </summary>
        public byte[] Image1 { get; set; }

        /// <summary>
        /// The raw bytes of a second image in which the plate is.
        /// </summary>
        public byte[] Image2 { get; set; }

        /// <summary>
        /// The corner points of the plate in the two images where the plate is.
        /// </summary>
        public PlateCorners PlateCorners { get; set; }

        #endregion // Properties
    }
}
