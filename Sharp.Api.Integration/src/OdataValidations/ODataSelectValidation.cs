namespace Lantedor.LicensePlateManagement.PlateReader.Api.Integration.OdataValidations
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Http.OData.Query;
    using System.Web.Http.OData.Query.Validators;
    using Microsoft.Data.OData;
    using Sharp.Common.Objects.Database.Interface;

    public class ODataSelectValidation<T> : SelectExpandQueryValidator
    {
        /// <summary>
        ///     Stores a list of all properties of the type T which are OdataQuerable, by reading the custom attributes
        /// </summary>
        private static readonly List<string> s_acceptedProperties;

        /// <summary>
        ///     The initializes the static instance of the <see cref="ODataSelectValidation{T}" /> class.
        /// </summary>
        static ODataSelectValidation()
        {
            s_acceptedProperties = new List<string>();
            foreach (var propertyInfo in typeof (T).GetProperties())
            {
                if (propertyInfo.GetCustomAttributes(typeof (ODataSelectionableAttribute), inherit: true).Any())
                {
                    s_acceptedProperties.Add(propertyInfo.Name);
                }
            }
        }

        /// <summary>
        ///     Validate the current expand query
        /// </summary>
        /// <param name="selectExpandQueryOption">The query </param>
        /// <param name="validationSettings">The settings for the validation</param>
        public override void Validate(SelectExpandQueryOption selectExpandQueryOption,
                                      ODataValidationSettings validationSettings)
        {
            // This will get the select query string before the properties are split
            var selectString = selectExpandQueryOption.RawSelect;

            foreach (string propertyName in (selectString ?? string.Empty).Split(','))
            {
                // We do not want to get in error if there is extra space or extra comma in the request
                if (!string.IsNullOrWhiteSpace(propertyName) && !s_acceptedProperties.Contains(propertyName.Trim()))
                {
                    throw new ODataException(string.Format("Select on {0} not allowed", propertyName));
                }
            }

            base.Validate(selectExpandQueryOption, validationSettings);
        }
    }
}
