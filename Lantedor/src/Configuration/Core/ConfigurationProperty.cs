/*
 * Binds one field or property of a ConfigurationClass type to XML, either as an attribute holding
 * a primitive value or as a child element holding a nested ConfigurationClass object. Nested
 * objects are handled by calling the static ParseElement and UpdateElement of the base class.
 * ParsePrimitiveValue turns attribute text into a typed value, and ConvertPrimitiveValue turns a
 * typed value back into text. The default given to the constructor is used when the attribute is
 * missing on read, and it also decides whether a missing attribute gets written on update. Any
 * other member type throws, both on read and on write.
 */
using System;
using System.Xml;
using System.Xml.Linq;

namespace Lantedor.Configuration.Core
{
    /// <summary>
    /// Represents a basic configuration property.
    /// </summary>
    public class ConfigurationProperty : ConfigurationElement
    {
        /// <summary>
        /// Gets the default value of the current property.
        /// </summary>
        public object DefaultValue { get; private set; }

        /// <summary>
        /// Gets a value that indicates whether the type of the current property is a primitive value type.
        /// </summary>
        public bool IsPrimitiveType
        {
            get
            {
                // This list matches the branches of ParsePrimitiveValue and ConvertPrimitiveValue,
                // so a type added here needs a branch in both. Nullable types such as int? match
                // none of these entries.
                var type = MemberType;
                return type == typeof(string) ||
                       type == typeof(bool) ||
                       type == typeof(byte) ||
                       type == typeof(char) ||
                       type == typeof(decimal) ||
                       type == typeof(double) ||
                       type == typeof(Guid) ||
                       type == typeof(short) ||
                       type == typeof(int) ||
                       type == typeof(long) ||
                       type == typeof(sbyte) ||
                       type == typeof(Single) ||
                       type == typeof(TimeSpan) ||
                       type == typeof(ushort) ||
                       type == typeof(uint) ||
                       type == typeof(ulong) ||
                       type.IsSubclassOf(typeof(Enum));
            }
        }

        /// <summary>
        /// Gets a value that indicates whether the type if the current property is defined as an expanded type.
        /// </summary>
        public bool IsExpandedType
        {
            get
            {
                // An expanded type is read through the static ParseElement, which throws unless
                // this attribute is present, so this test also guards that call.
                return Attribute.IsDefined(MemberType, typeof(ConfigurationClassAttribute));
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationProperty"/> class.
        /// </summary>
        /// <param name="name">The name of the token to store the information.</param>
        /// <param name="defaultValue">The default value that will be written if the property has not been set.</param>
        /// <param name="isRequired">The value that indicates if the property is required.</param>
        /// <param name="member">The member of the underlying configuration type.</param>
        public ConfigurationProperty(string name, object defaultValue, bool isRequired, System.Reflection.MemberInfo member) : base(name, isRequired, member)
        {
            // MemberType is usable at this point because the base constructor has already stored
            // Member.
            if (defaultValue != null)
            {
                // If the default value has been specified, it must be of the same type as the property.
                if (defaultValue.GetType() == MemberType)
                {
                    // The types must match exactly. A boxed int default of 120000 on an int member
                    // is kept as it is. The same int on a long member fails this test, is not a
                    // string, and throws.
                    DefaultValue = defaultValue;
                }
                else if (defaultValue is string)
                {
                    // Text defaults are converted with the member's type, so "00:02:00" on a
                    // TimeSpan member becomes two minutes. A text default on a type with no parse
                    // branch throws NotSupportedException.
                    DefaultValue = ParsePrimitiveValue((string)defaultValue);
                }
                else
                {
                    throw new ArgumentException("Default value type '" + defaultValue.GetType().Name + "' does not match with property type '" + MemberType.Name + "'");
                }
            }
        }

        /// <inheritdoc />
        public override void ParseElement(XElement element, object elementData)
        {
            if (IsPrimitiveType)
            {
                var attribute = element.Attribute(Name, ignoreCase: true);
                object propertyData;

                // A missing attribute only throws when the property is required and has no
                // default. Otherwise it takes DefaultValue, which may be null. For example, an
                // absent EnableDump attribute, whose default is true, yields true.
                if (attribute == null)
                {
                    // If the attribute has not been found and it is required, throw because the XML is invalid.
                    if (IsRequired && DefaultValue == null)
                    {
                        throw new ArgumentException(string.Format("Required configuration property not found: {0}.", Name), "element");
                    }
                    else
                    {
                        // Otherwise, default to the default value.
                        propertyData = DefaultValue;
                    }
                }
                else
                {
                    // Otherwise, parse the value accordingly.
                    propertyData = ParsePrimitiveValue(attribute.Value);
                }

                // Set the member value.
                SetMemberValue(elementData, propertyData);
            }
            else if (IsExpandedType)
            {
                var child = element.Element(Name, ignoreCase: true);
                // Unlike primitives, an optional missing child applies no default: the member
                // keeps whatever the newly created instance holds.
                if (child != null)
                {
                    var childData = ParseElement(child, MemberType);

                    // Set the member value.
                    SetMemberValue(elementData, childData);
                }
                else if (IsRequired)
                {
                    throw new ArgumentException(string.Format("Required configuration property not found: {0}.", Name), "element");
                }
            }
            else
            {
                throw new InvalidOperationException(string.Format("The configuration section contains an invalid configuration property: {0}.", Member.ToString()));
            }
        }

        /// <inheritdoc />
        public override void UpdateElement(XElement element, object elementData)
        {
            // This is the member's current value, not its MemberInfo.
            var member = GetMemberValue(elementData);

            // We don't support setting required configuration properties to null.
            if (member == null && IsRequired)
            {
                // Throwing here, before any XML is touched, means a failed update leaves this
                // property's attribute or child unchanged.
                throw new ArgumentException(string.Format("Required configuration property is not set: {0}.", Name), "element");
            }

            if (IsPrimitiveType)
            {
                var attribute = element.Attribute(Name, ignoreCase: true);
                // An attribute that already exists is always rewritten, even when the value equals
                // the default, so explicit settings in the file survive an update.
                if (attribute != null)
                {
                    if (member == null)
                    {
                        attribute.Remove();
                    }
                    else
                    {
                        attribute.Value = ConvertPrimitiveValue(member);
                    }
                }
                else if ((member != null && !member.Equals(DefaultValue)) || IsRequired)
                {
                    element.Add(new XAttribute(Name, ConvertPrimitiveValue(member)));
                }
            }
            else if (IsExpandedType)
            {
                var child = element.Element(Name, ignoreCase: true);
                if (member != null)
                {
                    if (child == null)
                    {
                        child = new XElement(Name);
                        element.Add(child);
                    }

                    // Recursing with the value's runtime type writes the members of a derived
                    // class too, not only those declared on MemberType.
                    UpdateElement(child, member.GetType(), member);
                }
                else if (child != null)
                {
                    // Setting a nested object to null deletes its whole element from the file.
                    child.Remove();
                }
            }
            else
            {
                throw new InvalidOperationException("The configuration section contains an invalid configuration property.");
            }
        }

        /// <summary>
        /// The branch is chosen by the declared member type. The XmlConvert calls read
        /// culture-independent XML Schema text, so "1.5" parses the same on every machine.
        /// </summary>
        private object ParsePrimitiveValue(string value)
        {
            object data;

            var type = MemberType;
            if (type == typeof(string))
            {
                data = value;
            }
            else if (type == typeof(bool))
            {
                // XmlConvert.ToBoolean accepts only true, false, 1 and 0, so lowering the text
                // first also lets True or TRUE through.
                data = XmlConvert.ToBoolean(value.ToLowerInvariant());
            }
            else if (type == typeof(byte))
            {
                data = XmlConvert.ToByte(value);
            }
            else if (type == typeof(char))
            {
                data = XmlConvert.ToChar(value);
            }
            else if (type == typeof(decimal))
            {
                data = XmlConvert.ToDecimal(value);
            }
            else if (type == typeof(double))
            {
                data = XmlConvert.ToDouble(value);
            }
            else if (type == typeof(Guid))
            {
                data = XmlConvert.ToGuid(value);
            }
            else if (type == typeof(short))
            {
                data = XmlConvert.ToInt16(value);
            }
            else if (type == typeof(int))
            {
                data = XmlConvert.ToInt32(value);
            }
            else if (type == typeof(long))
            {
                data = XmlConvert.ToInt64(value);
            }
            else if (type == typeof(sbyte))
            {
                data = XmlConvert.ToSByte(value);
            }
            else if (type == typeof(float))
            {
                data = XmlConvert.ToSingle(value);
            }
            else if (type == typeof(TimeSpan))
            {
                // This reads the same "00:02:00" form that ConvertPrimitiveValue writes with
                // TimeSpan.ToString.
                data = TimeSpan.Parse(value);
            }
            else if (type == typeof(ushort))
            {
                data = XmlConvert.ToUInt16(value);
            }
            else if (type == typeof(uint))
            {
                data = XmlConvert.ToUInt32(value);
            }
            else if (type == typeof(ulong))
            {
                data = XmlConvert.ToUInt64(value);
            }
            else if (type.IsSubclassOf(typeof(Enum)))
            {
                // Flag lists written as "Read | Write" become "Read , Write", which Enum.Parse
                // accepts by trimming spaces. Names are case-sensitive because ignoreCase is
                // false.
                data = Enum.Parse(type, value.Replace('|', ','), false);
            }
            else
            {
                throw new NotSupportedException();
            }

            return data;
        }

        /// <summary>
        /// The branch is chosen by the value's runtime type. For boxed value types and enums this
        /// equals the member type, and callers pass only non-null values.
        /// </summary>
        private string ConvertPrimitiveValue(object value)
        {
            string data;

            var type = value.GetType();
            if (type == typeof(string))
            {
                data = (string)value;
            }
            else if (type == typeof(bool))
            {
                // XmlConvert writes lowercase "true" or "false", which ParsePrimitiveValue reads
                // back.
                data = XmlConvert.ToString((bool)value);
            }
            else if (type == typeof(byte))
            {
                data = XmlConvert.ToString((byte)value);
            }
            else if (type == typeof(char))
            {
                data = XmlConvert.ToString((char)value);
            }
            else if (type == typeof(decimal))
            {
                data = XmlConvert.ToString((decimal)value);
            }
            else if (type == typeof(double))
            {
                data = XmlConvert.ToString((double)value);
            }
            else if (type == typeof(Guid))
            {
                data = XmlConvert.ToString((Guid)value);
            }
            else if (type == typeof(short))
            {
                data = XmlConvert.ToString((short)value);
            }
            else if (type == typeof(int))
            {
                data = XmlConvert.ToString((int)value);
            }
            else if (type == typeof(long))
            {
                data = XmlConvert.ToString((long)value);
            }
            else if (type == typeof(sbyte))
            {
                data = XmlConvert.ToString((sbyte)value);
            }
            else if (type == typeof(Single))
            {
                data = XmlConvert.ToString((Single)value);
            }
            else if (type == typeof(TimeSpan))
            {
                // TimeSpan.ToString gives the constant form, for example two minutes becomes
                // "00:02:00", and TimeSpan.Parse reads that form back.
                data = value.ToString();
            }
            else if (type == typeof(ushort))
            {
                data = XmlConvert.ToString((ushort)value);
            }
            else if (type == typeof(uint))
            {
                data = XmlConvert.ToString((uint)value);
            }
            else if (type == typeof(ulong))
            {
                data = XmlConvert.ToString((ulong)value);
            }
            else if (type.IsSubclassOf(typeof(Enum)))
            {
                // A combined flags value prints as "Read, Write" and is stored as "Read | Write",
                // the form ParsePrimitiveValue turns back into commas. A single name passes
                // through unchanged.
                data = value.ToString().Replace(",", " |");
            }
            else
            {
                // This is reached only for a runtime type outside the list, since every
                // IsPrimitiveType type has a branch above.
                throw new NotSupportedException();
            }

            return data;
        }
    }
}
