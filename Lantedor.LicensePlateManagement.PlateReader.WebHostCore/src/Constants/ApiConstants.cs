/*
 * Holds the API version number, "1", as a compile-time string constant.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.WebHostCore.Constants
{
    public class ApiConstants
    {
        public static class Versions
        {
            public const string V1 = "1";
        }
    }
}
