namespace Lantedor.LicensePlateManagement.PlateReader.HardwareServices
{
    using System.Collections.Generic;

    using QualaZo.Common.Objects.PlateReader.Interface;

    public interface IInputPinStateHistoryHolder
    {
        /// <summary>
        /// Remember the <paramref name="states"/> of the input pins at the moment represented by <paramref name="stamp"/>.
        /// </summary>
        void RememberPinStates(ImageStamp stamp, IReadOnlyList<bool> states);

        /// <summary>
        /// Get a dictionary of pin name to pin state for the moment represented by <paramref name="stamp"/>.
        /// </summary>
        Dictionary<string, bool> GetStatesAtPreviousTime(ImageStamp stamp);

        /// <summary>
        /// The names of the input pins that correspond to the elements of the bool arrays passed to <see cref="RememberPinStates"/>.
        /// </summary>
        void SetInputPinNames(IReadOnlyList<string> inputPinNames);
    }
}
