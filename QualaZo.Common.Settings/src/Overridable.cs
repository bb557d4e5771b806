using System;
using System.Collections.Generic;

namespace QualaZo.Common.Settings
{
    /// <summary>
    /// Represents an overridable value of a settings.<para/>
    /// </summary>
    /// <remarks>
    /// <see cref="Value"/> returns the overridden value if one was set, otherwise the <see cref="Default"/> value.
    /// <see cref="SetOnce"/> throws if a different value was already set.
    /// </remarks>
    public struct Overridable<T> where T : struct
    {
        public Overridable(T init, T? value = null)
        {
            Default = init;
            Overriden = value;
        }

        public T Value
        {
            get { return Overriden == null ? Default : Overriden.GetValueOrDefault(); }
        }

        public bool HasValue
        {
            get { return Overriden != null; }
        }

        private T? Overriden { get; set; }

        public T Default { get; set; }

        public void SetOnce(T value)
        {
            if (Overriden != null && !value.Equals(Overriden.Value))
            {
                throw new InvalidOperationException("Overridable value can only be set once.");
            }

            Overriden = value;
        }

        public void Set(T value)
        {
            Overriden = value;
        }

        public void Reset()
        {
            Overriden = null;
        }

        public static implicit operator T(Overridable<T> over)
        {
            return over.Value;
        }
    }
}
