/*
 * Creates instances of a type through its parameterless constructor, public or not.
 */
using System;

namespace Lantedor.Serialization.Core.Reflection
{
    public class ReflectionObjectActivator : IObjectActivator<object>
    {
        private readonly Type m_type;

        public ReflectionObjectActivator(Type type)
        {
            Guard.ArgumentNotNull(type, "type");
            m_type = type;
        }

        public object CreateInstance()
        {
            return Activator.CreateInstance(m_type, nonPublic: true);
        }
    }
}
