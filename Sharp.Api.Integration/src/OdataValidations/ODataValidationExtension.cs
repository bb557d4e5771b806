/*
 * Runs OData query validation that only allows select and filter on properties of T carrying the
 * matching attributes.
 */
namespace Lantedor.LicensePlateManagement.PlateReader.Api.Integration.OdataValidations
{
    using System.Web.Http.OData.Query;

    public static class ODataValidationExtension
    {
        public static void ValidateWithAttributes<T>(this ODataQueryOptions<T> options)
        {
            // Validates with default ODataValidationSettings.
            options.ValidateWithAttributes(new ODataValidationSettings());
        }

        public static void ValidateWithAttributes<T>(this ODataQueryOptions<T> options, ODataValidationSettings oDataValidationSettings)
        {
            // The validators are replaced only on options the query actually contains, and they
            // must be in place before Validate runs.
            if (options.SelectExpand != null)
            {
                options.SelectExpand.Validator = new ODataSelectValidation<T>();
            }

            if (options.Filter != null)
            {
                options.Filter.Validator = new ODataFilterValidation<T>();
            }
            options.Validate(oDataValidationSettings);
        }
    }
}
