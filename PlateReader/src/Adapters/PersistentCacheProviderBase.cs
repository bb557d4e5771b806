namespace Lantedor.LicensePlateManagement.PlateReader.Adapters
{
}
