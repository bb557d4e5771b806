/*
 * Iris moves: full open or close, absolute by fraction or index, relative by fraction or count.
 */
namespace EvoInterfaceControl
{
    public enum IrisCommandType
    {
        FullOpen,
        FullClose,
        MoveAbsoluteFraction,
        MoveAbsoluteIndex,
        MoveRelativeFraction,
        MoveRelativeCount,
    }
}
