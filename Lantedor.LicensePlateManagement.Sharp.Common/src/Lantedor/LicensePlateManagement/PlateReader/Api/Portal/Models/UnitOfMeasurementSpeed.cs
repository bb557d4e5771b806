/*
 * Speed unit choice; KilometersPerHour is zero, the default.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Models
{
    public enum UnitOfMeasurementSpeed
    {
        KilometersPerHour,
        MilesPerHour
    }
}
