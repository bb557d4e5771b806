/*
 * Immutable iris command: a move kind plus a value, which LprAutoIris sets to a relative factor of
 * 0.95 or 1.05.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure
{
    public struct IrisCommand
    {
        public readonly IrisCommandType IrisCommandType;
        public readonly double Value;

        public IrisCommand(IrisCommandType irisCommandType = IrisCommandType.None, double value = 1)
        {
            IrisCommandType = irisCommandType;
            Value = value;
        }
    }
}
