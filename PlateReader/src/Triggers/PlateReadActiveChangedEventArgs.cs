using System;

namespace Lantedor.LicensePlateManagement.PlateReader.Triggers
{
    /// <summary>
    /// Provides PlateReadActive state in an event arguments structure
    /// </summary>
    public class PlateReadActiveChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the plate read activation state
        /// </summary>
        public bool PlateReadActive { get; private set; }

        /// <summary>
        /// Initializes an instance with a given plate read activation state
        /// </summary>
        /// <param name="plateReadActive">new state</param>
        public PlateReadActiveChangedEventArgs(bool plateReadActive)
        {
            PlateReadActive = plateReadActive;
        }
    }
}
