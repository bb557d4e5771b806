/*
 * Length unit choice; Centimeters is zero, the default.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models
{
    public enum UnitOfMeasurementLength
    {
        Centimeters,
        Inches
    }
}
