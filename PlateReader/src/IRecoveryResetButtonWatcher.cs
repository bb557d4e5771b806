using System;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    internal interface IRecoveryResetButtonWatcher : IDisposable
    {
        /// <summary>
        /// Whether the button watcher is to fire the event.
        /// </summary>
        bool IsActive { get; set; }

        /// <summary>
        /// Emitted whenever the watcher has detected that the button has been pushed.
        /// </summary>
        event Action Triggered;
    }
}
