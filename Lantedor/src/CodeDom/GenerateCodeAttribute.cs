/*
 * A marker attribute with no data, allowed once on any target and inherited.
 */
using System;

namespace Lantedor.CodeDom
{
    [AttributeUsage(AttributeTargets.All, Inherited = true, AllowMultiple = false)]
    public class GenerateCodeAttribute : Attribute
    {
        public GenerateCodeAttribute()
        {
        }

    }
}
