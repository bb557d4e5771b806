using System.Diagnostics.CodeAnalysis;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure
{
    /// <summary>
    /// Determines how the iris should be moved.
    /// </summary>
    public enum IrisCommandType
    {
        None,
        MoveAbsoluteFraction,
        MoveRelativeFraction
    }
}
