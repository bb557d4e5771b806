/*
 * Turns assembly names into loaded assemblies through Assembly.Load, routing every call through a
 * wrapper that ConcurrentMemoize builds once per instance.
 */
using System;
using System.Reflection;

namespace Lantedor.Reflection
{
    /// <summary>
    /// Singleton to help with assembly resolution.
    /// </summary>
    public class AssemblyResolver
    {
        /// <summary>
        /// The single AssemblyResolver instance accessor.
        /// </summary>
        public static AssemblyResolver Instance
        {
            get { return s_instance; }
        }

        /// <summary>
        /// Created eagerly. The public constructor still allows separate instances, each with its
        /// own wrapper.
        /// </summary>
        private static readonly AssemblyResolver s_instance = new AssemblyResolver();

        private Func<string, Assembly> m_memoizedGetAssembly;

        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyResolver"/> class.
        /// </summary>
        public AssemblyResolver()
        {
            m_memoizedGetAssembly = new Func<string, Assembly>(InternalResolve).ConcurrentMemoize();
        }

        private Assembly InternalResolve(string assemblyName)
        {
            // Assembly.Load accepts a full display name such as the one AssemblyDefinition stores.
            return Assembly.Load(assemblyName);
        }

        /// <summary>
        /// Resolves an assembly name to an <see cref="Assembly"/> instance.
        /// </summary>
        /// <param name="assemblyName">The name of the assembly.</param>
        /// <returns>The <see cref="Assembly"/> or null if it could not be loaded.</returns>
        public Assembly Resolve(string assemblyName)
        {
            // All callers that go through Instance share the same wrapper.
            return m_memoizedGetAssembly(assemblyName);
        }
    }
}
