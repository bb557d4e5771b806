using System;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    public interface IRecoveryPlateWatcher
    {
        /// <summary>
        /// The recovery plate string number
        /// </summary>
        string RecoveryPlateNumber { get; set; }

        /// <summary>
        /// Gets called when a plate is read
        /// </summary>
        /// <param name="plateNumber">The plate number read</param>
        void OnPlateRead(string plateNumber);

        /// <summary>
        /// Emitted whenever the recovery plate has been detected.
        /// </summary>
        event Action RecoveryPlateReceived;
    }
}
