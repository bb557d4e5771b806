/*
 * Holds a position as two doubles, X and Y, with no range check.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    public class GpsCoordinates
    {
        #region Public Properties

        public double X { get; set; }

        public double Y { get; set; }

        #endregion
    }
}
