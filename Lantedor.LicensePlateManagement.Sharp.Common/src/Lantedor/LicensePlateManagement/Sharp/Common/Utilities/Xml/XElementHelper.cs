using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using QualaZo.LPR.Interface;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Xml
{
    /// <summary>
    /// Moves a read's custom fields (analytics) to and from their XML text:
    /// &lt;Analytics&gt;&lt;Analytic Key="..." Score="..."&gt;value&lt;/Analytic&gt;...&lt;/Analytics&gt;.
    /// </summary>
    public static class XElementHelper
    {
        private const string RootName = "Analytics";
        private const string ItemName = "Analytic";
        private const string KeyName = "Key";
        private const string ScoreName = "Score";

        public static string ConvertDictionaryToXml(this Dictionary<string, CustomField> customFields)
        {
            var root = new XElement(RootName,
                customFields.Select(field => new XElement(ItemName,
                    new XAttribute(KeyName, field.Key),
                    new XAttribute(ScoreName, field.Value.Score.ToString(CultureInfo.InvariantCulture)),
                    field.Value.Value ?? string.Empty)));
            return root.ToString(SaveOptions.DisableFormatting);
        }

        public static Dictionary<string, CustomField> ConvertXmlToDictionary(string xml)
        {
            var customFields = new Dictionary<string, CustomField>();
            foreach (var item in XElement.Parse(xml).Elements(ItemName))
            {
                var score = (string)item.Attribute(ScoreName);
                customFields[(string)item.Attribute(KeyName)] = score == null
                    ? new CustomField(item.Value)
                    : new CustomField(item.Value, float.Parse(score, CultureInfo.InvariantCulture));
            }

            return customFields;
        }
    }
}
