using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.IO
{
    /// <summary>
    /// An input of the unit changed: its number and whether it is now set.
    /// </summary>
    public class InputPinStateChangedEventArgs : EventArgs
    {
        public InputPinStateChangedEventArgs(int number, bool state)
        {
            Number = number;
            State = state;
        }

        public int Number { get; }

        public bool State { get; }
    }
}
