/*
 * Data for a vehicle that has left during calibration: how many vehicles are still needed, and its
 * rectangle in the context image.
 */
using System.Drawing;

namespace QualaZo.LPR.VehicleDetection
{
    public class VehicleLeftForCalibrationEventArg
    {
        public int NbVehicleMissingForCompletingCalibration;
        public Rectangle VehicleRectangleInContextImage;
    }
}
