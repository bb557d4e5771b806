namespace Lantedor.Sharp.Firmware.Updaters
{
    /// <summary>
    /// Updater for the Lantedor SharpV driver
    /// </summary>
    /// <inheritdoc cref="DriverBaseUpdater" />
    internal class QuanevikDriverUpdater : DriverBaseUpdater
    {
        public QuanevikDriverUpdater() : base("Quanevik", @"PCI\VEN_10EE&DEV_7011*")
        {
            Name = "QuanevikDriverUpdater";
        }
    }
}
