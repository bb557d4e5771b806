namespace Lantedor.LicensePlateManagement.PlateReader.Api.Integration.OdataValidations
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Web.Http.OData.Query;
    using System.Web.Http.OData.Query.Validators;
    using Microsoft.Data.OData;
    using Microsoft.Data.OData.Query.SemanticAst;
    using Sharp.Common.Objects.Database.Interface;

    public class ODataFilterValidation<T> : FilterQueryValidator
    {
        /// <summary>
        ///     Stores a list of all properties of the type T which are OdataQuerable, by reading the custom attributes
        /// </summary>
        private static readonly List<string> s_acceptedProperties;

        /// <summary>
        ///     The initializes the static instance of the <see cref="ODataFilterValidation{T}" /> class.
        /// </summary>
        static ODataFilterValidation()
        {
            s_acceptedProperties = new List<string>();
            foreach (var propertyInfo in typeof (T).GetProperties())
            {
                if (propertyInfo.GetCustomAttributes(typeof (ODataFilterableAttribute), inherit: true).Any())
                {
                    s_acceptedProperties.Add(propertyInfo.Name);
                }
            }
        }

        /// <summary>
        ///     Validate the filter query
        /// </summary>
        /// <param name="propertyAccessNode">the filter query</param>
        /// <param name="settings">The setting for odata query</param>
        public override void ValidateSingleValuePropertyAccessNode(SingleValuePropertyAccessNode propertyAccessNode,
                                                                   ODataValidationSettings settings)
        {
            string propertyName = null;
            if (propertyAccessNode != null)
            {
                propertyName = propertyAccessNode.Property.Name;
            }

            if (propertyName != null && !s_acceptedProperties.Contains(propertyName))
            {
                throw new ODataException(string.Format("Filter on {0} not allowed", propertyName));
            }

            base.ValidateSingleValuePropertyAccessNode(propertyAccessNode, settings);
        }
    }
}
