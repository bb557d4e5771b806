using System.Diagnostics.CodeAnalysis;
using Logger.Client.Interface;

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
