using System;
namespace Lantedor.Utils {
    /// <summary>
    /// Attribute that can be used to decorate another type. When applied to another type, this
    /// attribute defines which type is abe to create deseriablized version of a the target type
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class SqlTypeFactoryAttribute : Attribute {
        /// <summary>
        /// This is what the factory uses to create type T
        /// </summary>
        public Type FactoryType { get; }

        /// <summary>
        /// Returns the type serialized by the factory
        /// </summary>
        public Type SerializableType { get; }

        /// <summary>
        /// A constructor that allows you to define the factory type.
        /// </summary>
        /// <param name="factoryType">Type that handles the construction of the target type</param>
        public SqlTypeFactoryAttribute(Type factoryType) {
            Guard.ArgumentNotNull(factoryType, nameof(factoryType));

            Type sqlReaderInterface = null;
            foreach(var face in factoryType.GetInterfaces()) {
                if(face.IsGenericType && face.GetGenericTypeDefinition() == typeof(ISqlReaderFactory<>)) {
                    sqlReaderInterface = face;
                    break;
                }
            }

            if (sqlReaderInterface == null) {
                throw new ArgumentException("The type must be a ISqlReaderFactory<T>");
            }

            FactoryType = factoryType;
            SerializableType = sqlReaderInterface.GetGenericArguments()[0];
        }
    }
}
