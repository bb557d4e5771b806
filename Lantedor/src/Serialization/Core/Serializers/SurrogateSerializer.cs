using Lantedor.Serialization.Core.Reflection;
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Lantedor.Serialization.Core.Serializers
{
    /// <summary>
    /// This class implements a serializer for unsupported types that wish to be serialized in a custom way.
    /// This is useful if a type if missing a default constructor or has read-only properties.
    /// </summary>
    internal class SurrogateSerializer : DataSerializer
    {
        #region Fields

        private DataContractInspector m_typeInspector;
        private ObjectActivator m_activator;
        private ConstructorInfo m_surrogateConstructor;
        private MethodInfo m_objectBuilder;
        private MethodInfo m_objectRefBuilder;

        #endregion

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="objectType">The object type.</param>
        public SurrogateSerializer(Type objectType) : base(objectType)
        {
           SerializerSurrogateAttribute attr = (SerializerSurrogateAttribute)Attribute.GetCustomAttribute(objectType, typeof(SerializerSurrogateAttribute));

            // Make sure the attribute was found
            if (attr == null)
            {
                throw new ArgumentException(string.Format("Cannot serialize type '{0}'.", objectType.Name));
            }

            // Make sure the surrogate class is serializable
            if (!Attribute.IsDefined(attr.SurrogateType, typeof(DataContractAttribute)))
            {
                throw new ArgumentException(string.Format("Cannot serialize type '{0}'.", attr.SurrogateType.Name));
            }

            // Check if generic
            if (attr.SurrogateType.IsGenericTypeDefinition)
            {
                // Look for generic arguments
                if (!objectType.IsGenericType)
                {
                    throw new ArgumentException(string.Format("Cannot serialize type '{0}'.", attr.SurrogateType.Name));
                }

                // Get the generic types and apply it to the surrogate
                Type[] genericTypes = objectType.GetGenericArguments();
                this.SurrogateType = attr.SurrogateType.MakeGenericType(genericTypes);
            }
            else
            {
                // Store the surrogate type
                this.SurrogateType = attr.SurrogateType;
            }
        }

        /// <summary>
        /// Explicit constructor
        /// </summary>
        /// <param name="objectType">The object type.</param>
        /// <param name="surrogateType">The surrogate type.</param>
        public SurrogateSerializer(Type objectType, Type surrogateType) : base(objectType)
        {
            // Make sure the surrogate class is serializable
            if (!Attribute.IsDefined(surrogateType, typeof(DataContractAttribute)))
            {
                throw new ArgumentException(string.Format("Cannot serialize type '{0}'.", surrogateType.Name));
            }

            // Store the surrogate type
            this.SurrogateType = surrogateType;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Is the data referenced if called multiple times in the object graph?
        /// </summary>
        public override bool KeepReferenceIntegrity
        {
            get
            {
                return m_typeInspector.IsReference;
            }
        }

        /// <summary>
        /// Gets the surrogate type.
        /// </summary>
        /// <value>The type of the surrogate.</value>
        public Type SurrogateType { get; private set; }

        #endregion

        #region Initialization
        public override void OnInitialize(SerializerCollection serializers)
        {
            // The type inspector
            m_typeInspector = new DataContractInspector(serializers, this.SurrogateType);

            // Get the surrogate constructor
            m_surrogateConstructor = ReflectionHelper.GetConstructorInfo(SurrogateType, typeof(SurrogateConstructorAttribute));

            // Get the creation methods
            if (m_typeInspector.IsReference)
            {
                // Get the builder
                m_objectRefBuilder = ReflectionHelper.GetMethodInfo(SurrogateType, typeof(SurrogeeBuilderAttribute));
                if (m_objectRefBuilder == null)
                {
                    throw new SerializationFailedException("SurrogeeBuilder method not found.");
                }

                // Create the object activator
                m_activator = new ObjectActivator(DataType);
            }
            else
            {
                // Get the builder
                m_objectBuilder = ReflectionHelper.GetMethodInfo(SurrogateType, typeof(SurrogeeBuilderAttribute));
                if (m_objectBuilder == null)
                {
                    throw new SerializationFailedException("SurrogeeBuilder method not found.");
                }
            }
        }
        #endregion

        #region Private methods
        private object CreateSurrogate(object value)
        {
            return m_surrogateConstructor.Invoke(new object[] { value });
        }

        private object BuildObject(object surrogate)
        {
            return m_objectBuilder.Invoke(surrogate, null);
        }

        private void BuildRefObject(object surrogate, object value)
        {
            m_objectRefBuilder.Invoke(surrogate, new object[] { value });
        }
        #endregion

        #region Serialization methods
        protected override void SerializeData(SerializerContext context, object value)
        {
            // If needed, first cache the data (this is because, in some cases, deserializing members needs to happen before building the object)            
            if (m_typeInspector.IsReference)
            {
                // Add a reference
                context.AddReference(value);
            }

            // Create the surrogate version
            object surrogate = CreateSurrogate(value);

            // Serialize the surrogate members
            m_typeInspector.SerializeMembers(context, surrogate);
        }

        protected override object DeserializeData(DeserializerContext context)
        {
            // Create the surrogate instance
            object surrogate = m_typeInspector.CreateNewInstance();

            // Is there cached data to deserialize?
            object value;
            if (m_typeInspector.IsReference)
            {
                // Create uninitialized instance
                value = m_activator.CreateInstance();

                // Cache the reference
                context.AddReference(value);

                // Deserialize the data into the surrogate version
                m_typeInspector.DeserializeMembers(context, surrogate);

                // Build the value with the surrogate version
                this.BuildRefObject(surrogate, value);
            }
            else
            {
                // Deserialize the data into the surrogate version
                m_typeInspector.DeserializeMembers(context, surrogate);

                // Build the value with the surrogate version
                value = this.BuildObject(surrogate);
            }

            // Return the object
            return value;
        }
        #endregion

        #region Other methods
        /// <summary>
        /// Determines whether the type has the attribute.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns><c>true</c> if the type has the attribute; otherwise, <c>false</c>.</returns>
        public static bool HasSurrogateAttribute(Type type)
        {
            // Check if a surrogate attribute is present
            return Attribute.IsDefined(type, typeof(SerializerSurrogateAttribute));
        }
        #endregion
    }
}
