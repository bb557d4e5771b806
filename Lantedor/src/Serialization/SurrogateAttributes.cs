/*
 * Surrogates: a type marked [SerializerSurrogate] is written through its surrogate, a
 * [DataContract] class built from the object by its [SurrogateConstructor] constructor; on reading,
 * the surrogate's [SurrogeeBuilder] method rebuilds the object.
 */
using System;

namespace Lantedor.Serialization
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
    public sealed class SerializerSurrogateAttribute : Attribute
    {
        public Type SurrogateType { get; private set; }

        public SerializerSurrogateAttribute(Type surrogateType)
        {
            SurrogateType = surrogateType;
        }
    }

    [AttributeUsage(AttributeTargets.Constructor)]
    public sealed class SurrogateConstructorAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SurrogeeBuilderAttribute : Attribute
    {
    }
}
