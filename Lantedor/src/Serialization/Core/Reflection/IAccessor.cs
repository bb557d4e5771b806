using System;
using System.Diagnostics.CodeAnalysis;

namespace Lantedor.Serialization.Core.Reflection
{
    /// <summary>
    /// Defines an abstraction in order to access a Member on an object. This member
    /// may either be a field or a property.
    /// </summary>
    /// <remarks>
    /// Boxing and Unboxing:
    /// http://msdn.microsoft.com/en-us/library/yz2be5wk(v=vs.100).aspx#BKMK_Boxing_and_Unboxing
    /// 
    /// The main advantage here in terms of performance is for value type (dates, numbers)
    /// </remarks>
    public interface IAccessor
    {
        string MemberName { get; }
        object GetValue(Object target);
        void SetValue(Object target, Object value);
    }
}
