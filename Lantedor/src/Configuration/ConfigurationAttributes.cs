/*
 * Attributes that map a class to a .gconfig XML element: the class ([ConfigurationClass]), its
 * XML attributes or child elements ([ConfigurationProperty]) and its collections
 * ([ConfigurationCollection] with the allowed item elements, [ConfigurationCollectionItem]).
 * Names left out default to the member or class name in lower camel case.
 */
using System;
using Lantedor.Configuration.Core;

namespace Lantedor.Configuration
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true)]
    public sealed class ConfigurationClassAttribute : Attribute
    {
        public string DefaultName { get; set; }

        public static string GetDefaultName(Type type)
        {
            var attribute = (ConfigurationClassAttribute)GetCustomAttribute(type, typeof(ConfigurationClassAttribute));
            if (attribute != null && !string.IsNullOrEmpty(attribute.DefaultName))
            {
                return attribute.DefaultName;
            }

            return type.Name.ToLowerCamelCase();
        }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public sealed class ConfigurationPropertyAttribute : Attribute
    {
        public string Name { get; set; }
        public object DefaultValue { get; set; }
        public bool IsRequired { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = true)]
    public sealed class ConfigurationCollectionAttribute : Attribute
    {
        public string Name { get; set; }
        public bool IsRequired { get; set; }

        /// <summary>
        /// The items are direct children of the owner's element rather than of a child element
        /// named after the collection.
        /// </summary>
        public bool IsEmbedded { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true, Inherited = true)]
    public sealed class ConfigurationCollectionItemAttribute : Attribute
    {
        public string Name { get; set; }
        public Type Type { get; set; }
    }
}
