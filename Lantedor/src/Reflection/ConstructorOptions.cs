/*
 * Which constructors TypeFactory may use to build an implementation.
 */
using System;

namespace Lantedor.Reflection
{
    [Flags]
    public enum ConstructorOptions
    {
        DefaultConstructor = 1,
        ConstructorWithKeyAsArgument = 2,
        AllowPrivate = 4
    }
}
