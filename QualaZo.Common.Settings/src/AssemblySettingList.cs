using System.Collections.Generic;
using System.Reflection;

namespace QualaZo.Common.Settings
{
    /// <summary>
    /// This class extends <see cref="List{T}"/> to add a <see cref="Contains"/> function.
    /// </summary>
    /// <typeparam name="T">An Assembly Setting object</typeparam>
    class AssemblySettingList<T> : System.Collections.Generic.List<T> where T : AssemblySetting
    {
        /// <summary>
        /// Determines if an Assembly Setting is already in the list.
        /// </summary>
        /// <param name="pAssemblyName">Assembly name to look for in the list.</param>
        /// <returns>True if Assembly Name was found in the list.</returns>
        public bool Contains(AssemblyName pAssemblyName)
        {
            foreach (T element in this)
            {
                if (element.Assembly.FullName == pAssemblyName.FullName)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
