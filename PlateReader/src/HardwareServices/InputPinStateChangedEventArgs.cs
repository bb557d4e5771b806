using System;

namespace Lantedor.LicensePlateManagement.PlateReader.HardwareServices
{
    /// <summary>
    /// Event args used as response to Corrigo board input pin state change.
    /// </summary>
    class InputPinStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Number of the input pin.
        /// </summary>
        public int Number { get; private set; }

        /// <summary>
        /// On or Off.
        /// </summary>
        public bool State { get; private set; }

        /// <summary>
        /// Create Corrigo input state changed event.
        /// </summary>
        public InputPinStateChangedEventArgs( int number, bool state )
        {
            Number = number;
            State = state;
        }
    }
}
