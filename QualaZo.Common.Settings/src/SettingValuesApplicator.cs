/*
 * Pushes string setting values from a NameValueCollection onto the members of an object graph that
 * carry a setting attribute, and converts single strings to typed values. SetValues visits every
 * instance member and builds each key as prefix + "." + the attribute path. It then recurses into
 * class or struct members, resizes and fills arrays, or converts one scalar with ConvertToValue.
 * Its bool result tells the caller that something was written, so the caller can store a modified
 * value back into its own member or array slot. CreateDefault supplies fresh elements when an
 * array grows, and SettingValuesComparator also uses it.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Reflection;
using QualaZo.Common.Utilities.Messages;
using QualaZo.Common.Utilities.EnumUtility;
using QualaZo.Common.Utilities.Reflection;

namespace QualaZo.Common.Settings
{
    // A class that applies values onto an base object graph.
    public class SettingValuesApplicator
    {
        /// <summary>
        /// A method for applying values onto an base object graph.
        /// </summary>
        public static bool SetValues(object obj, string settingNamePrefix, NameValueCollection values)
        {
            // Null is rejected rather than skipped, so a recursive call on a null class member or
            // a null class array element fails with the setting path in the message.
            if (obj == null)
                throw new Exception("Encountered null object while trying to set value for " + settingNamePrefix);
            Type type = obj.GetType();
            // Roots that are neither a class nor a struct are refused, because the walk only knows
            // how to visit members.
            if (!ReflectionUtilities.IsAClass(type) && !ReflectionUtilities.IsAStruct(type))
                throw new Exception("This function should only be called on a class or a struct.");
            // Set to true on any write, even when the converted value equals the old one, because
            // the current value is never compared.
            bool settingsChanged = false;
            // Public and non-public instance members are both visited, but only those with a
            // setting attribute are touched.
            foreach (var memberinfo in type.GetMemberInfos(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                SettingsAttribute setting = ReflectionUtilities.GetSettingAttribute(memberinfo);
                if (setting != null)
                {
                    // Keys are hierarchical. Prefix "App" and attribute path "Items" give
                    // "App.Items", whose array keys are "App.Items.Length", "App.Items[0]" and,
                    // for an element type with its own settings, "App.Items[0].Name".
                    var settingName = settingNamePrefix + "." + setting.Path;
                    var t = memberinfo.GetFieldOrPropertyType();
                    if (t.IsArray)
                    {
                        // Modify Array
                        Array arrayValue = memberinfo.GetValue(obj) as Array;
                        // Without a ".Length" key the current length stays and only element keys
                        // are applied. Int32.Parse throws on a length string that is not an
                        // integer.
                        int arrayLength = arrayValue == null ? 0 : arrayValue.Length;
                        string arrayString = values[settingName + ".Length"];
                        if (arrayString != null)
                            arrayLength = Int32.Parse(arrayString);
                        if (arrayLength == 0)
                        {
                            // A length of zero clears the member to null. This only counts as a
                            // change when there was a non-empty array; a null or empty array is
                            // left as it is.
                            if (arrayValue != null && arrayValue.Length > 0)
                            {
                                settingsChanged = true;
                                memberinfo.SetValue(obj, null);
                            }
                        }
                        else
                        {
                            Type elementType = t.GetElementType();
                            if (elementType == null)
                                throw new Exception("Unexpected: could not get element type of an array.");
                            // Resize array if necessary
                            if (arrayValue == null || arrayValue.Length != arrayLength)
                            {
                                // A new length builds a new array. Items at indices the old array
                                // had are carried over, and the rest get CreateDefault. Example:
                                // old length 2 and new length 4 keep items 0 and 1 and fill 2 and
                                // 3 with defaults; new length 1 keeps only item 0.
                                settingsChanged = true;
                                Array oldArray = arrayValue;
                                arrayValue = Array.CreateInstance(elementType, arrayLength);
                                for (int i = 0; i < arrayLength; i++)
                                {
                                    object defaultValue = (oldArray != null && i < oldArray.Length) ? oldArray.GetValue(i) : CreateDefault(elementType, settingName);
                                    arrayValue.SetValue(defaultValue, i);
                                }
                                memberinfo.SetValue(obj, arrayValue);
                                if (memberinfo is PropertyInfo)
                                    throw new Exception("Can have side effects.");
                            }
                            // Fill array with new values
                            for (int i = 0; i < arrayLength; i++)
                            {
                                // Element keys are formatted with the invariant culture so the
                                // index is plain digits, e.g. "App.Items[3]".
                                string array_item_string = String.Format(CultureInfo.InvariantCulture, "{0}[{1}]", settingName, i);
                                // Classes, and structs other than types IsTime accepts, are walked
                                // member by member. Everything else is treated as a single value.
                                if (ReflectionUtilities.IsAClass(elementType) || (ReflectionUtilities.IsAStruct(elementType) && !ReflectionUtilities.IsTime(elementType)))
                                {
                                    object array_item = arrayValue.GetValue(i);
                                    // For a struct element, GetValue returns a boxed copy. The
                                    // changes SetValues makes to that box only reach the array
                                    // through the SetValue that follows.
                                    if (SetValues(array_item, array_item_string, values))
                                    {
                                        settingsChanged = true;
                                        arrayValue.SetValue(array_item, i);
                                    }
                                }
                                else
                                {
                                    string itemValue = values[array_item_string];
                                    // A missing key, or a conversion that yields null (an
                                    // unsupported type or unusable enum text), leaves the element
                                    // untouched.
                                    object convertedValue = itemValue == null ? null : ConvertToValue(elementType, itemValue);
                                    if (convertedValue != null)
                                    {
                                        settingsChanged = true;
                                        arrayValue.SetValue(convertedValue, i);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        if ((ReflectionUtilities.IsAClass(t) || ReflectionUtilities.IsAStruct(t)) && !ReflectionUtilities.IsTime(t))
                        {
                            // Modify Class contents Recursively
                            object value = memberinfo.GetValue(obj);
                            // This uses the same write-back as for array elements: a struct member
                            // is read as a boxed copy and must be assigned back for its changes to
                            // stick. A null class member throws in the recursive call.
                            if (SetValues(value, settingName, values))
                            {
                                settingsChanged = true;
                                memberinfo.SetValue(obj, value);
                            }
                        }
                        else
                        {
                            string itemValue = values[settingName];
                            // A missing key or a null conversion leaves the member unchanged.
                            // Parse errors for the numeric, bool and date types propagate as
                            // exceptions.
                            object convertedValue = itemValue == null ? null : ConvertToValue(t, itemValue);
                            if (convertedValue != null)
                            {
                                settingsChanged = true;
                                memberinfo.SetValue(obj, convertedValue);
                            }
                        }
                    }
                }
            }
            return settingsChanged;
        }

        // Turns a valueString into a value of type ValueType
        public static object ConvertToValue(Type type, string valueString)
        {
            // Dispatches on the full type name, so only these exact types match. A nullable type
            // such as int? has a different name and falls to the default branch.
            switch (type.ToString())
            {
                // bool, byte and TimeSpan are parsed without an explicit culture. The other
                // numeric types and DateTime use the invariant culture.
                case "System.Boolean":
                    return bool.Parse(valueString);
                case "System.String":
                    return valueString;
                case "System.Byte":
                    return byte.Parse(valueString);
                case "System.Int16":
                    return short.Parse(valueString, CultureInfo.InvariantCulture);
                case "System.Int32":
                    return int.Parse(valueString, CultureInfo.InvariantCulture);
                case "System.Int64":
                    return long.Parse(valueString, CultureInfo.InvariantCulture);
                case "System.Single":
                    return float.Parse(valueString, CultureInfo.InvariantCulture);
                case "System.Double":
                    return double.Parse(valueString, CultureInfo.InvariantCulture);
                case "System.Decimal":
                    return decimal.Parse(valueString, CultureInfo.InvariantCulture);
                case "System.DateTime":
                    return DateTime.Parse(valueString, CultureInfo.InvariantCulture);
                case "System.TimeSpan":
                    return TimeSpan.Parse(valueString);
                default:
                {
                    // Enum text is resolved in steps. Empty text gives the enum's zero value, and
                    // text that EnumUtility.IsDefined accepts is parsed. Otherwise the member
                    // named "None" is used if the enum has one; failing all of these, an error is
                    // logged and null is returned.
                    if (type.IsEnum)
                    {
                        try
                        {
                            if (string.IsNullOrEmpty(valueString))
                                return Activator.CreateInstance(type);

                            if (EnumUtility.IsDefined(type, valueString))
                                return Enum.Parse(type, valueString);

                            if (EnumUtility.IsDefined(type, "None"))
                                return Enum.Parse(type, "None");

                            Log.LogError(SettingsInterop.SourceName, string.Format("Enum {0} does not contain the value {1} anymore, remove it from the config file", type.Name, valueString), null);
                        }
                        catch
                        {
                            // Any exception in the steps above is logged and again falls back to
                            // "None" when that member exists; otherwise null is returned below.
                            Log.LogError(SettingsInterop.SourceName, string.Format("Enum {0} Problem parsing {1}, remove it from the config file or setting value to None if possible.", type.Name, valueString), null);
                            if (EnumUtility.IsDefined(type, "None"))
                                return Enum.Parse(type, "None");
                        }

                        return null;
                    }
                    // Not yet supported setting type
                    return null; // Implies no change
                }
            }
        }

        // Helper function to create a new instance of Type type. For strings it returns null.
        internal static object CreateDefault(Type type, string settingsPath)
        {
            // Strings get null because string has no parameterless constructor. Every other type
            // goes to Activator, which yields a zeroed value for structs and throws for a class
            // without a public parameterless constructor.
            if (type == typeof(string))
                return null;
            return Activator.CreateInstance(type);
        }

    }
}
