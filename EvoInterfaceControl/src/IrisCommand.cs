/*
 * Immutable pair of an iris command kind and an optional numeric argument, defaulting to 0.0.
 */
namespace EvoInterfaceControl
{
    public class IrisCommand
    {
        public readonly IrisCommandType CommandType;
        public readonly double Value;

        public IrisCommand(IrisCommandType commandType, double value = 0.0)
        {
            CommandType = commandType;
            Value = value;
        }
    }
}
