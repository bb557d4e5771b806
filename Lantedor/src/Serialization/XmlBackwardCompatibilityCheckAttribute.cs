/*
 * Marker read by XmlBackwardRunTimeAnalyzer. A class carrying it with ToCheck false, either
 * directly or inherited from a base class, gets a warning when it is analyzed. The parameterless
 * form sets ToCheck to true.
 */
namespace Lantedor.Serialization
{
    using System;

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false, Inherited = true)]
    public class XmlBackwardCompatibilityCheckAttribute : Attribute
    {
        public bool ToCheck { get; private set; }

        public XmlBackwardCompatibilityCheckAttribute(bool toCheck)
        {
            ToCheck = toCheck;
        }

        public XmlBackwardCompatibilityCheckAttribute()
        {
            ToCheck = true;
        }
    }
}
