/*
 * Enumerates the auto exposure strategies, from adaptive and quality-based to fixed sequence, plus
 * None.
 */
using QualaZo.LPR.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Cameras;

namespace Lantedor.LicensePlateManagement.PlateReader.AutoExposure
{
    internal enum AutoExposureType
    {
        Adaptive,
        QualityBased,
        FixedSequence,
        ReflectiveAndNonReflective,
        None
    }
}
