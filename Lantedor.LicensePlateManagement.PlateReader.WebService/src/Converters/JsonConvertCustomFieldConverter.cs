using QualaZo.LPR.Interface;

namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Converters
{
    /// <summary>
    /// Reads and writes the plates' <see cref="CustomField"/> values with JsonConvert's default settings.
    /// </summary>
    public class JsonConvertCustomFieldConverter : JsonConvertConverter<CustomField>
    {
    }
}
