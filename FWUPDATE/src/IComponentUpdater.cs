using System.Collections.Generic;

namespace Lantedor.Sharp.Firmware
{
    /// <summary>
    /// Specifies the information required to update a component (i.e. Platform, Firmware, Fpga).
    /// </summary>
    internal interface IComponentUpdater
    {
        /// <summary>
        /// The name of the component being updated (i.e. Platform, Firmware or Fpga).
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Stream used to forward logged messages to.
        /// </summary>
        ILogStream LogStream { get; set; }

        /// <summary>
        /// The currently installed version (from the unit).
        /// </summary>
        string InstalledVersion { get; }

        /// <summary>
        /// The newest version contained in the bundle.
        /// </summary>
        string AvailableVersion { get; }

        /// <summary>
        /// Lists all the available file versions inside the update bundle of a SharpX device for 1 component.
        /// </summary>
        /// <returns>
        /// An empty list if the updater doesn't apply to the SharpX device, is already up to date or has an unsafe version (note that FPGA <= 26 have an unsafe version).
        /// </returns>
        List<NodeVersion> ListAvailableFileVersions();

        /// <summary>
        /// Current status of component (i.e. Up To Date, Update Available)
        /// </summary>
        UpdateStatus CurrentStatus { get; }

        /// <summary>
        /// Value changed before performUpdate to know how to perform the update.
        /// </summary>
        InputParameters InputParameter { get; set; }

        /// <summary>
        /// Refresh the state of a component (i.e. Up To Date or Update Available). 
        /// This method should be called everytime after updating a component from an available version 
        /// to refresh the available versions and installed versions. E.g. FPGA component from 25 to 15
        /// will refresh the available versions from [15] to [15, 25] and installed versions from 25 to 15.
        /// </summary>
        /// <param name="forceUpdate">If true, refreshes state even if it was already refreshed previously</param>
        void RefreshState(bool forceUpdate);

        /// <summary>
        /// Perform the update with the specified <c>InputParameter</c>.
        /// </summary>
        /// <param name="interactiveMode">If true, the user has been asked the confirmation about the update and reboot</param>
        /// <param name="rebootRequired">If true, the unit will be rebooted once all the other components have been updated</param>
        bool PerformUpdate(bool interactiveMode, out bool rebootRequired);
    }
}
