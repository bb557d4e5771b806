using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;

// ReSharper disable CheckNamespace

namespace Lantedor.Diagnostics
{
    /// <summary>
    /// Can be used for debugging purposes in-code to track down instances.
    /// </summary>
    public static class MemoryProfiler
    {
        #region Fields

        private static readonly HashSet<InstanceValue> _instances = new HashSet<InstanceValue>();
        private static readonly Dictionary<Type, TypeProfile> _values = new Dictionary<Type, TypeProfile>();
        private static readonly object _lock = new object();

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets an enumarable of all type profiles in the current AppDomain.
        /// </summary>
        public static IEnumerable<TypeProfile> Profiles
        {
            get
            {
                lock (_lock)
                {
                    return new List<TypeProfile>(_values.Values);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether or not to save the call stack for every instance.
        /// </summary>
        /// <remarks>WARNING: Using this setter will cause the memory profiler to keep in memory the instances' call stack.</remarks>
        public static bool TraceCallStack { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Adds an instance into the memory profiler.
        /// </summary>
        /// <param name="instance">The instance to log.</param>
        public static void AddInstance(object instance)
        {
            if (instance == null)
            {
                return;
            }

            lock (_lock)
            {
                InstanceValue value = new InstanceValue(instance);

                if (_instances.Contains(value))
                {
                    return;
                }

                _instances.Add(value);

                Type type = instance.GetType();
                TypeProfile profile;

                if (_values.ContainsKey(type))
                {
                    profile = _values[type];
                }
                else
                {
                    profile = new TypeProfile(type);
                    _values.Add(type, profile);
                }

                profile.AddInstance(value);
            }
        }

        /// <summary>
        /// Removes an instance into the memory profiler.
        /// </summary>
        /// <param name="instance">The instance to remove.</param>
        public static void RemoveInstance(object instance)
        {
            if (instance == null)
            {
                return;
            }

            lock (_lock)
            {
                InstanceValue value = new InstanceValue(instance);

                if (!_instances.Contains(value))
                {
                    return;
                }

                _instances.Remove(value);

                Type type = instance.GetType();

                if (_values.ContainsKey(type))
                {
                    TypeProfile profile = _values[type];
                    profile.RemoveInstance(value);
                }
            }
        }

        /// <summary>
        /// Gets the profile of the specified type.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns>The type profile; null if none was found.</returns>
        public static TypeProfile GetProfile(Type type)
        {
            lock (_lock)
            {
                _values.TryGetValue(type, out TypeProfile profile);
                return profile;
            }
        }

        #endregion

        #region Public Classes, Structs and Enums

        /// <summary>
        /// Represents a single value of an instance in MemoryProfiler.
        /// </summary>
        public sealed class InstanceValue : IEquatable<InstanceValue>
        {
            #region Fields

            private readonly int _hashCode;
            private readonly Type _type;

            #endregion

            #region Public Properties

            /// <summary>
            /// Gets the saved call stack (null if Profiler.TraceCallStack is false).
            /// </summary>
            public StackTrace CallStack => _stack;

            /// <summary>
            /// Gets the hash code of this instance's hashcode.
            /// </summary>
            public int HashCode => _hashCode;

            private readonly StackTrace _stack;

            #endregion

            #region Constructors

            /// <summary>
            /// Initializes a new instance of the <see cref="InstanceValue" /> class.
            /// </summary>
            public InstanceValue(object instance)
            {
                _hashCode = RuntimeHelpers.GetHashCode(instance);
                _type = instance.GetType();

                if (TraceCallStack)
                {
                    _stack = new StackTrace(2);
                }
            }

            #endregion

            #region Public Methods

            /// <summary>
            /// Determines whether the specified <see cref="InstanceValue" /> is equal to this instance.
            /// </summary>
            /// <param name="obj">The <see cref="InstanceValue" /> to compare with this instance.</param>
            /// <returns><c>true</c> if the specified <see cref="InstanceValue" /> is equal to this instance; otherwise, <c>false</c>.</returns>
            public override bool Equals(object obj)
            {
                return Equals(obj as InstanceValue);
            }

            /// <summary>
            /// Returns a hash code for this instance.
            /// </summary>
            /// <returns>
            /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
            /// </returns>
            public override int GetHashCode()
            {
                return _hashCode;
            }

            #endregion

            #region IEquatable<InstanceValue> members

            /// <summary>
            /// Determines whether the specified <see cref="InstanceValue" /> is equal to this instance.
            /// </summary>
            /// <param name="other">The other <see cref="InstanceValue" />.</param>
            /// <returns><c>true</c> if the specified <see cref="InstanceValue" /> is equal to this instance; otherwise, <c>false</c>.</returns>
            public bool Equals(InstanceValue other)
            {
                if (other == null)
                {
                    return false;
                }

                if (other._hashCode != _hashCode)
                {
                    return false;
                }

                if (other._type != _type)
                {
                    return false;
                }

                return true;
            }

            #endregion
        }

        /// <summary>
        /// Represents a type profile in Memory Profiler.
        /// </summary>
        public sealed class TypeProfile : IEquatable<TypeProfile>
        {
            #region Fields

            private readonly Type _type;
            private readonly List<InstanceValue> _values = new List<InstanceValue>();

            #endregion

            #region Public Properties

            /// <summary>
            /// Gets the count of alive instances of this type in MemoryProfiler.
            /// </summary>
            public int Count => _values.Count;

            /// <summary>
            /// Gets the list of all instances currently registered in MemoryProfiler.
            /// </summary>
            /// <value>The instances.</value>
            public ReadOnlyCollection<InstanceValue> Instances
            {
                get
                {
                    List<InstanceValue> values;

                    lock (_lock)
                    {
                        values = new List<InstanceValue>(_values);
                    }

                    return new ReadOnlyCollection<InstanceValue>(values);
                }
            }

            /// <summary>
            /// Gets the total count of instances of this type in MemoryProfiler.
            /// </summary>
            public int TotalCount { get; private set; }

            /// <summary>
            /// Gets the stored type.
            /// </summary>
            public Type Type => _type;

            #endregion

            #region Constructors

            /// <summary>
            /// Initializes a new instance of the <see cref="TypeProfile" /> class.
            /// </summary>
            /// <param name="type">The type.</param>
            public TypeProfile(Type type)
            {
                _type = type;
            }

            #endregion

            #region Public Methods

            internal void AddInstance(InstanceValue value)
            {
                _values.Add(value);
                TotalCount++;
            }

            internal void RemoveInstance(InstanceValue value)
            {
                _values.Remove(value);
            }

            /// <summary>
            /// Determines whether the specified <see cref="object" /> is equal to this instance.
            /// </summary>
            /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
            /// <returns><c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.</returns>
            public override bool Equals(object obj)
            {
                return Equals(obj as TypeProfile);
            }

            /// <summary>
            /// Returns a hash code for this instance.
            /// </summary>
            /// <returns>
            /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
            /// </returns>
            public override int GetHashCode()
            {
                return _type.GetHashCode();
            }

            /// <summary>
            /// Returns a <see cref="string" /> that represents this instance.
            /// </summary>
            /// <returns>
            /// A <see cref="string" /> that represents this instance.
            /// </returns>
            public override string ToString()
            {
                return $"{_type.Name} -> Count: {Count}/{TotalCount}";
            }

            #endregion

            #region IEquatable<TypeProfile> members

            /// <summary>
            /// Determines whether the specified <see cref="TypeProfile" /> is equal to this instance.
            /// </summary>
            /// <param name="other">The other <see cref="TypeProfile" />.</param>
            /// <returns><c>true</c> if the specified <see cref="TypeProfile" /> is equal to this instance; otherwise, <c>false</c>.</returns>
            public bool Equals(TypeProfile other)
            {
                if (other == null)
                {
                    return false;
                }

                if (other._type != _type)
                {
                    return false;
                }

                return true;
            }

            #endregion
        }

        #endregion
    }
}
