/*
 * Maps keys to compiled constructor delegates so that objects sharing a base type can be created
 * by key without reflection on each call. Add does the reflection once: it picks a constructor
 * according to the given options, builds a parameterless lambda around it and compiles it.
 * TryCreateInstance, CreateInstance and ContainsKey only read that table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using Lantedor.Utils;

namespace Lantedor.Reflection
{
    /// <summary>
    /// Base factory for instantiating concrete types based on a defined key.
    /// </summary>
    /// <typeparam name="TKey">Lookup key type.</typeparam>
    /// <typeparam name="TBase">Common base type.</typeparam>
    public class TypeFactory<TKey, TBase>
    {
        /// <summary>
        /// One compiled delegate per registered key; each call runs the constructor and returns a
        /// new instance.
        /// </summary>
        private Dictionary<TKey, Func<TBase>> m_constructors;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="keyComparer">Custom key comparer.</param>
        public TypeFactory(IEqualityComparer<TKey> keyComparer = null)
        {
            // The comparer decides key equality for every lookup; without one,
            // LantedorEqualityComparer<TKey>.Default is used.
            m_constructors = new Dictionary<TKey, Func<TBase>>(keyComparer ?? LantedorEqualityComparer<TKey>.Default);
        }

        /// <summary>
        /// Adds a type to the lookup table.
        /// </summary>
        /// <param name="key">Lookup key.</param>
        /// <param name="implementation">Concrete implementation type.</param>
        public void Add(TKey key, Type implementation, ConstructorOptions ctorType = ConstructorOptions.DefaultConstructor)
        {
            var lookupFlags = BindingFlags.Instance | BindingFlags.Public;
            if (ctorType.HasFlag(ConstructorOptions.AllowPrivate))
            {
                lookupFlags |= BindingFlags.NonPublic;
            }

            Expression newExpression = null;

            // The key constructor is tried first. If it is absent and DefaultConstructor is also
            // set, the parameterless constructor is used instead.
            if (ctorType.HasFlag(ConstructorOptions.ConstructorWithKeyAsArgument))
            {
                var ctors = implementation.GetConstructors(lookupFlags);
                // Matches a one-parameter constructor whose parameter type is TKey or a base type of
                // it; with TKey string, a ctor(string name) qualifies. The first match in
                // reflection order wins.
                var keyCtor = ctors.FirstOrDefault(ctor =>
                                   ctor.GetParameters().Length == 1 &&
                                   ctor.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(TKey)));

                if (keyCtor != null)
                {
                    // The key is captured as a constant in the expression, so every instance later
                    // created under this key receives that same key value.
                    newExpression = Expression.New(keyCtor, Expression.Constant(key, keyCtor.GetParameters()[0].ParameterType));
                }
            }

            if (newExpression == null && ctorType.HasFlag(ConstructorOptions.DefaultConstructor))
            {
                var defaultCtor = implementation.GetConstructor(lookupFlags, null, Type.EmptyTypes, null);
                if (defaultCtor != null)
                {
                    newExpression = Expression.New(defaultCtor);
                }
            }

            if (newExpression == null)
                throw new ArgumentException("Could not find a suiting constructor for type " + implementation);

            // Compilation happens once, here. Expression.Lambda throws if the constructed type
            // cannot be returned as TBase.
            var func = Expression.Lambda<Func<TBase>>(newExpression).Compile();
            // Dictionary.Add throws ArgumentException when the key is already registered, after
            // the delegate has already been compiled.
            m_constructors.Add(key, func);
        }

        /// <summary>
        /// Attemps to create an instance of a type from the lookup table.
        /// </summary>
        /// <param name="key">Lookup key.</param>
        /// <param name="result">The created object on success, null on error.</param>
        /// <returns>True on success, false if the key is not found.</returns>
        public bool TryCreateInstance(TKey key, out TBase result)
        {
            Func<TBase> constructor;

            if (m_constructors.TryGetValue(key, out constructor))
            {
                // Exceptions from the constructor propagate; false is returned only for an unknown
                // key.
                result = constructor();
                return true;
            }

            result = default(TBase);
            return false;
        }

        /// <summary>
        /// Forcibly create an instance of a type from the lookup table.
        /// </summary>
        /// <param name="key">Lookup key.</param>
        /// <exception cref="KeyNotFoundException">Key not found.</exception>
        public TBase CreateInstance(TKey key)
        {
            return m_constructors[key]();
        }

        /// <summary>
        /// Determines if the given key has been registered in this factory.
        /// </summary>
        /// <param name="key">The key to lookup.</param>
        /// <returns>True if key found, False otherwise.</returns>
        public bool ContainsKey(TKey key)
        {
            return m_constructors.ContainsKey(key);
        }
    }
}
