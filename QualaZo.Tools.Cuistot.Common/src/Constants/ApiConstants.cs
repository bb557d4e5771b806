/*
 * Holds constant strings for the API description and its version identifiers.
 */
namespace QualaZo.Tools.Cuistot.Common.Constants
{
    public class ApiConstants
    {
        public const string Description = "Cuistot API";

        public static class Versions
        {
            public const string V1 = "1";
        }
    }
}
