namespace EvoInterfaceControl.LprControl
{
    /// <summary>
    /// This represents all information a channel as to know to initialize itself.
    /// </summary>
    public class LprCameraChannelStartParameters
    {
        private double m_frameRate;

        /// <summary>
        /// The frame rate of the sensor.
        /// </summary>
        public double FrameRate
        {
            get => m_frameRate;
            set
            {
                // Clamp.
                if (12.0 <= value && value <= 50.0)
                    m_frameRate = value;
                else
                    m_frameRate = 30.0;
            }
        }

        /// <summary>
        /// The numbers of steps of the iris.
        /// </summary>
        public int IrisStepCount => RelativeApertureTable.Length;

        /// <summary>
        /// This is the minimum iris relative aperture for LPR, which
        /// should correspond to a comfortable DOF for LPR.
        /// </summary>
        public float IrisMinFraction { get; set; }

        /// <summary>
        /// 0.0 = iris closed, 1.0 = iris at maximum opening for that lens.
        /// </summary>
        public float[] RelativeApertureTable { get; }

        /// <summary>
        /// Constructs the channel start parameters with the given frame rate and firmware options.
        /// </summary>
        /// <param name="irisMinFraction">The fraction of iris that reach the specified focus and DOF for LPR.</param>
        /// <param name="relativeApertureTable">
        /// The lens relative aperture corresponding to each iris step, for the LPR lens.
        /// 0.0 means iris is fully closed, 1.0 means iris is fully opened for this LPR lens.
        /// </param>
        public LprCameraChannelStartParameters(float irisMinFraction, float[] relativeApertureTable)
        {
            if (relativeApertureTable == null)
                throw new System.ArgumentNullException(nameof(relativeApertureTable));
            if (relativeApertureTable.Length < 5)
                throw new System.ArgumentOutOfRangeException(nameof(relativeApertureTable), "relativeApertureTable must have at least 5 entries");
            
            RelativeApertureTable = relativeApertureTable;
            IrisMinFraction = irisMinFraction;
            FrameRate = 30.0;
        }
    }
}
