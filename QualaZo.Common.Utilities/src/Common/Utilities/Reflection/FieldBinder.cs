/*
 * A reflection binder that resolves fields by type. Given the FieldInfo passed to the constructor,
 * it picks, from a set of candidate fields, the first whose FieldType equals that field's type.
 * Every other binding operation returns null or does nothing, so the binder gives a result only
 * when binding fields.
 */
using System.Reflection;
using System.Globalization;

namespace QualaZo.Common.Utilities.Reflection
{
    /// <summary>
    /// Reflection utilities.
    /// </summary>
    public class FieldBinder : Binder
    {
        /// <summary>
        /// Selects a field from a list of possible matches.
        /// </summary>
        /// <param name="pBindingAttr"></param>
        /// <param name="pMatch"></param>
        /// <param name="pValue"></param>
        /// <param name="pCulture"></param>
        /// <returns></returns>
        public override FieldInfo BindToField(BindingFlags pBindingAttr, FieldInfo[] pMatch, object pValue, CultureInfo pCulture)
        {
            foreach (var fi in pMatch) 
            { 
                // Type equality is exact, so a candidate of a derived or assignable type is not
                // chosen. Candidates are tried in the order given and the first match wins; with
                // no match, or an empty list, the result is null.
                if (fi.FieldType == _fieldInfo.FieldType) 
                    return fi; 
            } 
        
            return null; 
        }

        /// <summary>
        /// Selects a method to invoke from the list.
        /// </summary>
        /// <param name="pBindingAttr"></param>
        /// <param name="pMatch"></param>
        /// <param name="pArgs"></param>
        /// <param name="pModifiers"></param>
        /// <param name="pCulture"></param>
        /// <param name="pNames"></param>
        /// <param name="pState"></param>
        /// <returns></returns>
        public override MethodBase BindToMethod(BindingFlags pBindingAttr, MethodBase[] pMatch, ref object[] pArgs, ParameterModifier[] pModifiers, CultureInfo pCulture, string[] pNames, out object pState)
        {
            // Reports no method and no state for ReorderArgumentArray to restore.
            pState = null; 
            return null; 
        }

        /// <summary>
        /// Changes the type of the object pValue by the specified CultureInfo.
        /// </summary>
        /// <param name="pValue"></param>
        /// <param name="pType"></param>
        /// <param name="pCulture"></param>
        /// <returns></returns>
        public override object ChangeType(object pValue, System.Type pType, CultureInfo pCulture)
        {
            // Returns null instead of a converted value.
            return null; 
        }

        /// <summary>
        /// Restores the argument array after a method binding.
        /// </summary>
        /// <param name="pArgs"></param>
        /// <param name="pState"></param>
        public override void ReorderArgumentArray(ref object[] pArgs, object pState)
        {
        }

        /// <summary>
        /// Selects a method from the list.
        /// </summary>
        /// <param name="pBindingAttr"></param>
        /// <param name="pMatch"></param>
        /// <param name="pTypes"></param>
        /// <param name="pModifiers"></param>
        /// <returns></returns>
        public override MethodBase SelectMethod(BindingFlags pBindingAttr, MethodBase[] pMatch, System.Type[] pTypes, ParameterModifier[] pModifiers)
        {
            // No method is ever selected.
            return null; 
        }

        /// <summary>
        /// Selects a property from a list of possible matches.
        /// </summary>
        /// <param name="pBindingAttr"></param>
        /// <param name="pMatch"></param>
        /// <param name="pReturnType"></param>
        /// <param name="pIndexes"></param>
        /// <param name="pModifiers"></param>
        /// <returns></returns>
        public override PropertyInfo SelectProperty(BindingFlags pBindingAttr, PropertyInfo[] pMatch, System.Type pReturnType, System.Type[] pIndexes, ParameterModifier[] pModifiers)
        {
            // No property is ever selected.
            return null; 
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="pFieldInfo"></param>
        public FieldBinder(FieldInfo pFieldInfo)
        {
            // Stores the field whose type BindToField compares against; it stays the same for the
            // binder's whole lifetime.
            _fieldInfo = pFieldInfo;
        }

        /// <summary>
        /// Fields whose type match the type of our field info.
        /// </summary>
        private FieldInfo _fieldInfo;
    }
}
