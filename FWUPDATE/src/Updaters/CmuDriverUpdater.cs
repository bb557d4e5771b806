/*
 * Gives the driver base updater the Cmu device name and hardware-ID pattern.
 */
namespace Lantedor.Sharp.Firmware.Updaters
{
    class CmuDriverUpdater : DriverBaseUpdater
    {
        public CmuDriverUpdater()
            : base("Cmu", @"ACPI\04839003*")
        {
            Name = "CmuDriverUpdater";
        }
    }
}
