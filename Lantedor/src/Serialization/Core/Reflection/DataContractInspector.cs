/*
 * Reads a [DataContract] type for the serializer: its [DataMember] fields and properties (base
 * classes first, then by Order and name), how to create an empty instance, and whether objects of
 * the type are kept by reference (DataContract.IsReference).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Lantedor.Serialization.Core.Serializers;

namespace Lantedor.Serialization.Core.Reflection
{
    public class DataContractInspector
    {
        private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private readonly Type m_type;
        private readonly List<Member> m_members = new List<Member>();
        private readonly ConstructorInfo m_serializationConstructor;
        private readonly ConstructorInfo m_defaultConstructor;

        public bool IsReference { get; private set; }

        public DataContractInspector(SerializerCollection serializers, Type type)
        {
            m_type = type;
            var contract = (DataContractAttribute)Attribute.GetCustomAttribute(type, typeof(DataContractAttribute), true);
            IsReference = contract != null && contract.IsReference;

            var hierarchy = new List<Type>();
            for (var current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                hierarchy.Insert(0, current);
            }

            foreach (var level in hierarchy)
            {
                var members = new List<Member>();
                foreach (var field in level.GetFields(MemberFlags))
                {
                    var dataMember = (DataMemberAttribute)Attribute.GetCustomAttribute(field, typeof(DataMemberAttribute));
                    if (dataMember != null)
                    {
                        members.Add(new Member(field.Name, dataMember.Order, field.FieldType, field.GetValue, field.SetValue));
                    }
                }

                foreach (var property in level.GetProperties(MemberFlags))
                {
                    var dataMember = (DataMemberAttribute)Attribute.GetCustomAttribute(property, typeof(DataMemberAttribute));
                    if (dataMember != null)
                    {
                        var setter = property.GetSetMethod(true);
                        members.Add(new Member(property.Name, dataMember.Order, property.PropertyType,
                            target => property.GetValue(target, null),
                            (target, value) =>
                            {
                                if (setter == null)
                                {
                                    throw new SerializationFailedException("Property '" + property.Name + "' of '" + m_type.Name + "' has no setter.");
                                }

                                setter.Invoke(target, new[] { value });
                            }));
                    }
                }

                m_members.AddRange(members.OrderBy(member => member.Order).ThenBy(member => member.Name, StringComparer.Ordinal));
            }

            foreach (var member in m_members)
            {
                member.Serializer = serializers.GetSerializer(member.Type);
            }

            m_serializationConstructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(SerializationConstructor) }, null);
            m_defaultConstructor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        }

        /// <summary>
        /// Creates the instance the members are read into: through the SerializationConstructor
        /// constructor, else the parameterless one, else without any constructor.
        /// </summary>
        public object CreateNewInstance()
        {
            if (m_serializationConstructor != null)
            {
                return m_serializationConstructor.Invoke(new object[] { null });
            }

            if (m_defaultConstructor != null)
            {
                return m_defaultConstructor.Invoke(null);
            }

            return new ObjectActivator(m_type).CreateInstance();
        }

        public void SerializeMembers(SerializerContext context, object value)
        {
            foreach (var member in m_members)
            {
                DataSerializer.Serialize(context, member.GetValue(value), member.Serializer);
            }
        }

        public void DeserializeMembers(DeserializerContext context, object value)
        {
            foreach (var member in m_members)
            {
                member.SetValue(value, DataSerializer.Deserialize(context, member.Serializer));
            }
        }

        private sealed class Member
        {
            public Member(string name, int order, Type type, Func<object, object> getValue, Action<object, object> setValue)
            {
                Name = name;
                Order = order;
                Type = type;
                GetValue = getValue;
                SetValue = setValue;
            }

            public string Name { get; private set; }
            public int Order { get; private set; }
            public Type Type { get; private set; }
            public Func<object, object> GetValue { get; private set; }
            public Action<object, object> SetValue { get; private set; }
            public DataSerializer Serializer { get; set; }
        }
    }

    /// <summary>
    /// Creates instances of a type without running any of its constructors.
    /// </summary>
    public class ObjectActivator : IObjectActivator<object>
    {
        private readonly Type m_type;

        public ObjectActivator(Type type)
        {
            m_type = type;
        }

        public object CreateInstance()
        {
            return FormatterServices.GetUninitializedObject(m_type);
        }
    }

    public static class ReflectionHelper
    {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Gets the constructor of the type marked with the attribute, or null.
        /// </summary>
        public static ConstructorInfo GetConstructorInfo(Type type, Type attributeType)
        {
            return type.GetConstructors(AnyInstance).FirstOrDefault(ctor => Attribute.IsDefined(ctor, attributeType));
        }

        /// <summary>
        /// Gets the instance method of the type marked with the attribute, or null.
        /// </summary>
        public static MethodInfo GetMethodInfo(Type type, Type attributeType)
        {
            return type.GetMethods(AnyInstance).FirstOrDefault(method => Attribute.IsDefined(method, attributeType));
        }
    }
}
