using System;
using System.Collections.Generic;

namespace Lantedor.Utils
{
    /// <summary>
    /// Holder class for default equality comparers.
    /// </summary>
    public static class LantedorEqualityComparer<T>
    {
        /// <summary>
        /// A equality comparer that will try to do "fair" comparisons
        /// for any type. If comparing Guids will uses <see cref="FairGuidComparer"/>
        /// otherwise this uses System.Collections.Generic.EqualityComparer's default
        /// for the type.
        /// </summary>
        public static IEqualityComparer<T> Default { get; }

        /// <summary>
        /// This static constructor will initialize <see cref="LantedorEqualityComparer{T}.Default"/>
        /// with <see cref="FairGuidComparer"/> for <see cref="Guid"/>s, otherwise it will use
        /// the type's default equuality comparer.
        /// </summary>
        static LantedorEqualityComparer()
        {
            if (typeof(T) == typeof(Guid))
            {
                Default = (IEqualityComparer<T>)(object)FairGuidComparer.Default;
            }
            else
            {
                Default = EqualityComparer<T>.Default;
            }
        }
    }
}
