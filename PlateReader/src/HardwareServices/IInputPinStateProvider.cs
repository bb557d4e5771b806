namespace Lantedor.LicensePlateManagement.PlateReader.HardwareServices
{
    using System;

    using QualaZo.Common.Objects.PlateReader.Interface;

    public interface IInputPinStateProvider
    {
        /// <summary>
        /// Generates an event when the input pins have been polled.  The first parameter, <see cref="ImageStamp"/>, tells exactly
        /// when the <see cref="bool"/>[] array was generated.
        /// </summary>
        event Action<ImageStamp, bool[]> InputPinStatesMeasured;
    }
}
