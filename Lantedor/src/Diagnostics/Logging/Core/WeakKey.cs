using System;
using System.Runtime.CompilerServices;

namespace Lantedor.Diagnostics.Logging.Core
{
    /// <summary>
    /// Gets a weak reference on an object and maintains the same
    /// hash code irrespective of changes to the target object state.
    /// </summary>
    /// <remarks>Use this class when you want to avoid keeping references to an object key.</remarks>
    public class WeakKey : IEquatable<WeakKey>
    {
        private readonly WeakReference m_weakReference;
        private readonly int m_hashCode;

        /// <summary>
        /// Gets a value indicating whether the target object is still alive.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is alive; otherwise, <c>false</c>.
        /// </value>
        public bool IsAlive => m_weakReference.IsAlive;

        /// <summary>
        /// Gets the target object instance if it hasn't been garbage collected yet.
        /// </summary>
        /// <value>
        /// The key.
        /// </value>
        public object Key => m_weakReference.Target;

        /// <summary>
        /// Initializes a new instance of the <see cref="WeakKey"/> class.
        /// </summary>
        /// <param name="key">The object for which to keep a weak reference. Cannot be a string.</param>
        public WeakKey(object key)
        {
            m_weakReference = new WeakReference(key);
            m_hashCode = RuntimeHelpers.GetHashCode(key);
        }

        /// <summary>
        /// Determines whether the specified <see cref="WeakKey" />, is equal to this instance.
        /// </summary>
        /// <param name="other">The <see cref="WeakKey" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="WeakKey" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public bool Equals(WeakKey other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true; // short-circuit
            }

            var left = Key;
            var right = other.Key;
            
            if (left == null || right == null)
            {
                return false;
            }

            return left == right;
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="System.Object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((WeakKey) obj);
        }

        /// <summary>
        /// Returns a hash code for this instance. The value of this hash code won't be
        /// affected by changes to the underlying key.
        /// </summary>
        /// <returns>
        /// A hash code for this instance
        /// </returns>
        public override int GetHashCode()
        {
            return m_hashCode;
        }
    }
}
