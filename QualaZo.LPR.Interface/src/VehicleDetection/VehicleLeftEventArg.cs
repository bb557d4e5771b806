/*
 * Data for a vehicle that has left: its detected direction and its bounding rectangle in the
 * context image.
 */
using System.Drawing;

namespace QualaZo.LPR.VehicleDetection
{
    public class VehicleLeftEventArg
    {
        public DetectedVehicleDirection DetectedVehicleDirection;
        public Rectangle VehicleRectangleInContextImage;
    }
}
