/*
 * Serializers of SerializerCollection that the other files name: the placeholder of interfaces,
 * abstract and unknown types (the written object's own type then comes with it), collections,
 * certificates, secure strings, versions and [ConfigurationClass] objects (written as their
 * .gconfig XML).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Lantedor.Configuration;
using Lantedor.Configuration.Core;

namespace Lantedor.Serialization.Core.Serializers
{
    /// <summary>
    /// Stands for a type whose objects are always written with their own type.
    /// </summary>
    internal sealed class VoidSerializer : DataSerializer
    {
        public static readonly VoidSerializer Instance = new VoidSerializer();

        private VoidSerializer()
            : base(typeof(void))
        {
        }

        protected override void SerializeData(SerializerContext context, object value)
        {
            throw new SerializationFailedException("No serializer for type '" + value.GetType() + "'.");
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            throw new SerializationFailedException("The stream holds an object without its type.");
        }
    }

    /// <summary>
    /// A type the serializer cannot write: no DataContract, surrogate or serializer of its own.
    /// </summary>
    internal sealed class InvalidSerializer : DataSerializer
    {
        public InvalidSerializer(Type type)
            : base(type)
        {
        }

        protected override void SerializeData(SerializerContext context, object value)
        {
            throw new SerializationFailedException(string.Format("Cannot serialize type '{0}'.", DataType.FullName));
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            throw new SerializationFailedException(string.Format("Cannot deserialize type '{0}'.", DataType.FullName));
        }
    }

    /// <summary>
    /// A Collection&lt;T&gt;, written as its items' array.
    /// </summary>
    internal class CollectionSerializer : DataSerializer
    {
        private DataSerializer m_arraySerializer;
        private Type m_itemType;

        public CollectionSerializer(Type serializedType)
            : base(serializedType)
        {
        }

        public override void OnInitialize(SerializerCollection serializers)
        {
            m_itemType = DataType.GetGenericArguments()[0];
            m_arraySerializer = serializers.GetSerializer(m_itemType.MakeArrayType());
        }

        protected override void SerializeData(SerializerContext context, object value)
        {
            var collection = (System.Collections.ICollection)value;
            var array = Array.CreateInstance(m_itemType, collection.Count);
            collection.CopyTo(array, 0);
            Serialize(context, array, m_arraySerializer);
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            var array = (Array)Deserialize(context, m_arraySerializer);
            var listType = typeof(List<>).MakeGenericType(m_itemType);
            var list = Activator.CreateInstance(listType, array);
            return Activator.CreateInstance(DataType, list);
        }
    }

    internal sealed class CertificateSerializer : DataSerializer
    {
        public CertificateSerializer()
            : base(typeof(X509Certificate2))
        {
        }

        protected override void SerializeData(SerializerContext context, object value)
        {
            context.Writer.WriteByteArray(((X509Certificate2)value).RawData);
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            return new X509Certificate2(context.Reader.ReadByteArray());
        }
    }

    internal sealed class SecureStringSerializer : DataSerializer
    {
        public SecureStringSerializer()
            : base(typeof(SecureString))
        {
        }

        protected override void SerializeData(SerializerContext context, object value)
        {
            var secureString = (SecureString)value;
            var chars = new char[secureString.Length];
            var pointer = Marshal.SecureStringToGlobalAllocUnicode(secureString);
            try
            {
                Marshal.Copy(pointer, chars, 0, chars.Length);
                context.Writer.WriteCharArray(chars);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(pointer);
                Array.Clear(chars, 0, chars.Length);
            }
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            var chars = context.Reader.ReadCharArray();
            var result = new SecureString();
            foreach (var c in chars)
            {
                result.AppendChar(c);
            }

            Array.Clear(chars, 0, chars.Length);
            result.MakeReadOnly();
            return result;
        }
    }

    internal sealed class VersionSerializer : DataSerializer
    {
        public VersionSerializer()
            : base(typeof(Version))
        {
        }

        protected override void SerializeData(SerializerContext context, object value)
        {
            context.Writer.Write(value.ToString());
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            return Version.Parse(context.Reader.ReadString());
        }
    }

    internal sealed class ConfigurationSerializer : DataSerializer
    {
        public ConfigurationSerializer(Type type)
            : base(type)
        {
        }

        protected override void SerializeData(SerializerContext context, object value)
        {
            var element = new XElement(ConfigurationClassAttribute.GetDefaultName(DataType));
            ConfigurationElement.UpdateElement(element, DataType, value);
            context.Writer.Write(element.ToString(SaveOptions.DisableFormatting));
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            return ConfigurationElement.ParseElement(XElement.Parse(context.Reader.ReadString()), DataType);
        }

        public static bool HasConfigurationAttribute(Type type)
        {
            return Attribute.IsDefined(type, typeof(ConfigurationClassAttribute));
        }
    }
}
