namespace Lantedor.Sharp.Firmware.Updaters
{
    /// <summary>
    /// Updater for the firmware flash access driver
    /// </summary>
    /// <inheritdoc cref="DriverBaseUpdater" />
    internal class FpgaFlashDriverUpdater : DriverBaseUpdater
    {
        public FpgaFlashDriverUpdater() : base("FpgaFlash", @"ACPI\04839002*")
        {
            Name = "FpgaFlashDriverUpdater";
        }
    }
}
