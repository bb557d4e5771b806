using System;

namespace QualaZo.LPR.VehicleDetection
{
    /// <summary>
    /// Hold calibration information for the vehicle
    /// </summary>
    public class AutoCalibrationStatus
    {
        /// <summary>
        /// Did all the calibration sessions (red+blue+white) successfully done
        /// </summary>
        public bool IsCompleted;
        /// <summary>
        /// UTC time when the calibration ends (===> then remaining vehicles in queue are not taken by analysing in order to shorten calibration time)
        /// </summary>
        public DateTime DateTimeUtc = DateTime.MinValue;
        /// <summary>
        /// Minimum number of vehicle needed to ends calibration if none are left (as the last is probably wrong for most videos).
        /// </summary>
        public int NbVehicleMissingForCompletingCalibration = 5;
    }
}
