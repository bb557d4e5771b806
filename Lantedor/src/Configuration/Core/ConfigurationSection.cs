/*
 * Value operations on configuration section objects, through their XML form: two sections are
 * equal when they write the same XML, and a clone is the section parsed back from its XML.
 */
using System.Xml.Linq;

namespace Lantedor.Configuration.Core
{
    public static class ConfigurationSection
    {
        public static bool Equals<TSection>(TSection section1, TSection section2)
        {
            if (ReferenceEquals(section1, section2))
            {
                return true;
            }

            if (section1 == null || section2 == null || section1.GetType() != section2.GetType())
            {
                return false;
            }

            return XNode.DeepEquals(ToXml(section1), ToXml(section2));
        }

        public static TSection Clone<TSection>(TSection section)
        {
            if (section == null)
            {
                return section;
            }

            return (TSection)ConfigurationElement.ParseElement(ToXml(section), section.GetType());
        }

        private static XElement ToXml(object section)
        {
            var element = new XElement("section");
            ConfigurationElement.UpdateElement(element, section.GetType(), section);
            return element;
        }
    }
}
