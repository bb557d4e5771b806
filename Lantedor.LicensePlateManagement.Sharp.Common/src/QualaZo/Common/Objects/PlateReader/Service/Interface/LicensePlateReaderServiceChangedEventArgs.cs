/*
 * Event payload holding the service-side plate chosen as preferred. It is set once by the
 * constructor and read-only through BestPlate, and a null plate is stored as given.
 */
using QualaZo.Common.Objects.PlateReader.Interface;
using System;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
    /// <summary>
    /// Event args for a new preferred plate.
    /// </summary>
    public class LicensePlateReaderServiceChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the newly selected preferred plate.
        /// </summary>
        public PlateReaderServiceLicensePlate BestPlate { get; private set; }

        public LicensePlateReaderServiceChangedEventArgs(PlateReaderServiceLicensePlate bestPlate)
        {
            BestPlate = bestPlate;
        }
    }
}
