using Lantedor.Diagnostics.Logging;
using Lantedor.Serialization.Core.Reflection;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Linq;

namespace Lantedor.Configuration.Core
{
    /// <summary>
    /// Represents a configuration file element that can be parsed and updated.
    /// </summary>
    public abstract class ConfigurationElement
    {
        internal static readonly ILogger Logger = GlobalLogManager.GetClassLogger(typeof(ConfigurationElement));

        /// <summary>
        /// Gets a value that indicates whether to dump the configuration changes when properties are modified through the <see cref="SetMemberValue"/> method.        
        /// </summary>
        public static bool TracesEnabled { get; set; }

        /// <summary>
        /// Gets the configuration name.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets a value that indicates whether the element is required.
        /// </summary>
        public bool IsRequired { get; private set; }

        /// <summary>
        /// Gets the configuration member.
        /// </summary>
        /// <remarks>
        /// The <see cref="MemberInfo"/> can be a <see cref="PropertyInfo"/> or <see cref="FieldInfo"/>.
        /// </remarks>
        public MemberInfo Member { get; private set; }

        /// <summary>
        /// Gets the configuration member type.
        /// </summary>
        public Type MemberType
        {
            get
            {
                var fieldInfo = Member as FieldInfo;
                return fieldInfo != null ? fieldInfo.FieldType : ((PropertyInfo)Member).PropertyType;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationElement"/> class.
        /// </summary>
        protected ConfigurationElement(string name, bool isRequired, MemberInfo member)
        {
            Name = name;
            IsRequired = isRequired;
            Member = member;
        }

        /// <summary>
        /// Creates a new instance of a given type by parsing the specified element.
        /// </summary>
        /// <typeparam name="TSection">The type to create.</typeparam>
        /// <param name="element">The XML element.</param>
        /// <returns>The instance of the given type.</returns>
        public static TSection ParseElement<TSection>(XElement element)
        {
            return (TSection)ParseElement(element, typeof(TSection));
        }

        /// <summary>
        /// Creates a new instance of a given type by parsing the specified element.
        /// </summary>
        /// <param name="element">The XML element.</param>
        /// <param name="elementType">The type to create.</param>
        /// <returns>The instance of the given type.</returns>
        public static object ParseElement(XElement element, Type elementType)
        {
            if (!Attribute.IsDefined(elementType, typeof(ConfigurationClassAttribute)))
            {
                throw new ArgumentException(string.Format("Type '{0}' does not contain the 'ConfigurationClass' attribute.", elementType.Name), "elementType");
            }

            object elementData;
            var reflectionObjectcreation = new ReflectionObjectActivator(elementType);

            elementData = reflectionObjectcreation.CreateInstance();
            var configurationMembers = GetConfigurationProperties(elementType);
            foreach (ConfigurationElement member in configurationMembers)
            {
                member.ParseElement(element, elementData);
            }

            return elementData;
        }

        /// <summary>
        /// Updates an XML element based on the specified value.
        /// </summary>
        /// <param name="element">The XML element.</param>
        /// <param name="elementType">The type of the new value.</param>
        /// <param name="elementData">The new value.</param>
        public static void UpdateElement(XElement element, Type elementType, object elementData)
        {
            var configurationMembers = GetConfigurationProperties(elementType);
            foreach (ConfigurationElement member in configurationMembers)
            {
                if (TracesEnabled)
                {
                    Logger.Info?.Trace("Saving to xml member {0} value {1}", member.Name, member.GetMemberValue(elementData));
                }

                member.UpdateElement(element, elementData);
            }
        }

        /// <summary>
        /// Parses an XML element.
        /// </summary>
        /// <param name="element">The XML element.</param>
        /// <param name="elementData">The value that must be updated.</param>
        public abstract void ParseElement(XElement element, object elementData);

        /// <summary>
        /// Updates an XML element based on the specified value.
        /// </summary>
        /// <param name="element">The XML element.</param>
        /// <param name="elementData">The new value.</param>
        public abstract void UpdateElement(XElement element, object elementData);

        /// <summary>
        /// Gets a new <see cref="ConfigurationProperty"/> object or a derivation of it.
        /// </summary>
        private static List<ConfigurationElement> GetConfigurationProperties(Type type)
        {
            var properties = new List<ConfigurationElement>();

            var members = new List<MemberInfo>();
            var memberProperties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var memberFields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            members.AddRange(memberProperties);
            members.AddRange(memberFields);

            foreach (var member in members)
            {
                if (Attribute.IsDefined(member, typeof(ConfigurationPropertyAttribute)))
                {
                    ValidateMember(member);

                    // This is a configuration property.
                    var configurationProperty = (ConfigurationPropertyAttribute)Attribute.GetCustomAttribute(member, typeof(ConfigurationPropertyAttribute));
                    var name = configurationProperty.Name ?? member.Name.ToLowerCamelCase();
                    properties.Add(new ConfigurationProperty(name, configurationProperty.DefaultValue, configurationProperty.IsRequired, member));
                }
                else if (Attribute.IsDefined(member, typeof(ConfigurationCollectionAttribute)))
                {
                    ValidateMember(member);

                    // This is a configuration collection.
                    var configurationCollection = (ConfigurationCollectionAttribute)Attribute.GetCustomAttribute(member, typeof(ConfigurationCollectionAttribute));
                    var allowedChildElements = new List<ConfigurationCollectionItemAttribute>();
                    var children = Attribute.GetCustomAttributes(member, typeof(ConfigurationCollectionItemAttribute));

                    if (children.Length == 0)
                    {
                        var type2 = GetCollectionItemType(member);
                        allowedChildElements.Add(new ConfigurationCollectionItemAttribute
                        {
                            Name = ConfigurationClassAttribute.GetDefaultName(type2),
                            Type = type2
                        });
                    }
                    else
                    {
                        foreach (ConfigurationCollectionItemAttribute child in children)
                        {
                            if (child.Type == null)
                            {
                                child.Type = GetCollectionItemType(member);
                            }

                            if (child.Name == null)
                            {
                                child.Name = ConfigurationClassAttribute.GetDefaultName(child.Type);
                            }

                            allowedChildElements.Add(child);
                        }
                    }

                    var name = configurationCollection.Name ?? member.Name.ToLowerCamelCase();
                    properties.Add(new ConfigurationCollection(name, configurationCollection.IsRequired, member, configurationCollection.IsEmbedded, allowedChildElements));
                }
            }

            return properties;
        }

        /// <summary>
        /// Validates the member.
        /// </summary>
        private static void ValidateMember(MemberInfo member)
        {
            if (member is PropertyInfo)
            {
                var pi = (PropertyInfo)member;
                if (pi.GetGetMethod(nonPublic: true) == null ||
                    pi.GetSetMethod(nonPublic: true) == null)
                {
                    throw new ArgumentException(string.Format("A configuration property must have a getter and a setter: {0}.", member.ToString()), "type");
                }
            }
        }

        /// <summary>
        /// Gets the item type of the collection.
        /// </summary>
        /// <remarks>
        /// We get the Type passed on the interface IEnumerable{T} as it's the type of the item inside the collection.
        /// </remarks>
        private static Type GetCollectionItemType(MemberInfo member)
        {
            Type memberType;

            if (member is FieldInfo)
            {
                memberType = ((FieldInfo)member).FieldType;
            }
            else
            {
                memberType = ((PropertyInfo)member).PropertyType;
            }

            Type[] interfaces = memberType.GetInterfaces();
            foreach (var type in interfaces)
            {
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                {
                    return type.GetGenericArguments()[0];
                }
            }

            throw new ArgumentException("A configuration collection must derive from IEnumerable<>", "member");
        }

        /// <summary>
        /// Gets the <see cref="MemberInfo"/> value.
        /// </summary>
        protected object GetMemberValue(object target)
        {
            var fieldInfo = Member as FieldInfo;
            return fieldInfo != null ? fieldInfo.GetValue(target) : ((PropertyInfo)Member).GetValue(target, null);
        }

        /// <summary>
        /// Sets the <see cref="MemberInfo"/> value.
        /// </summary>
        protected void SetMemberValue(object target, object value)
        {
            if (TracesEnabled)
            {
                AddChangesLog(target, value);
            }

            var fieldInfo = Member as FieldInfo;
            if (fieldInfo != null)
            {
                fieldInfo.SetValue(target, value);
            }
            else
            {
                ((PropertyInfo)Member).SetValue(target, value, null);
            }
        }

        private void AddChangesLog(object target, object value)
        {
            var memberValue = GetMemberValue(target);
            if ((value == null && memberValue != null) || (value != null && !value.Equals(memberValue)))
            {
                Logger.Info?.Trace("Setting member value {0} from {1} to {2}", Name, memberValue, value);
            }
        }
    }
}
