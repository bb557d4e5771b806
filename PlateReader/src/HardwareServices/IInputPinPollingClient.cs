namespace Lantedor.LicensePlateManagement.PlateReader.HardwareServices
{
    using System;

    internal interface IInputPinPollingClient : IDisposable
    {
        /// <summary>
        /// Gets the number of pins that can be polled.
        /// </summary>
        int InputPinCount { get; }

        /// <summary>
        /// Synchronous polling for a single pin.
        /// </summary>
        bool GetInputPinState(int index);

        /// <summary>
        /// Synchronous polling of all the pins, in order of their index.
        /// </summary>
        bool[] GetInputPinStates();

        /// <summary>
        /// A result of the timer-based polling.
        /// </summary>
        event EventHandler<InputPinStateChangedEventArgs> InputPinStateChanged;
    }
}
