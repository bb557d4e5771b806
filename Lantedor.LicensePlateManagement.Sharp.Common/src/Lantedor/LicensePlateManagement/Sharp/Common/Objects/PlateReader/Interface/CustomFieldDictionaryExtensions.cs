using System.Collections.Generic;
using QualaZo.LPR.Interface;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface
{
    /// <summary>
    /// The custom fields of a plate kept in a plain dictionary, with the call QualaZo.LPR.Interface's
    /// CustomFieldsDictionary has.
    /// </summary>
    public static class CustomFieldDictionaryExtensions
    {
        /// <summary>
        /// Adds the field, or replaces the value of the field of that name.
        /// </summary>
        public static void AddOrReplaceValue(this IDictionary<string, CustomField> customFields, string key, CustomField value)
        {
            customFields[key] = value;
        }
    }
}
