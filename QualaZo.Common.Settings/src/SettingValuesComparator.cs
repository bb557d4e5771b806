/*
 * Lists the setting keys and string values where one object graph differs from another of the same
 * type. It uses the key format that SettingValuesApplicator.SetValues reads: prefix + "." +
 * attribute path, ".Length" for array lengths and "[i]" for elements. Compare walks only members
 * with a setting attribute, recursing into class and struct members and array elements. It merges
 * the nested results into one collection. The recorded values are always those of obj1, and obj2
 * serves only as the baseline.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Reflection;
using QualaZo.Common.Utilities.Reflection;

namespace QualaZo.Common.Settings
{
    // A class that collects the setting values that differ between two object graphs
    internal static class SettingValuesComparator
    {
        // Goes through memberinfos and finds [Setting] attributes
        public static NameValueCollection Compare(object obj1, object obj2, string settingNamePrefix)
        {
            if (obj1 == null)
                throw new ArgumentNullException("obj1");
            if (obj2 == null)
                throw new ArgumentNullException("obj2");

            Type type = obj1.GetType();

            // The exact runtime types must match, so a derived object compared with a base object
            // is rejected.
            if (obj2.GetType() != type)
                throw new Exception("Objects are not the same type!");

            if (!ReflectionUtilities.IsAClass(type) && !ReflectionUtilities.IsAStruct(type))
                throw new Exception("This function should only be called on a class or a struct.");

            NameValueCollection pairs = new NameValueCollection();
            foreach (var memberinfo in type.GetMemberInfos(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                SettingsAttribute setting = ReflectionUtilities.GetSettingAttribute(memberinfo);
                if (setting != null)
                {
                    var settingName = settingNamePrefix + "." + setting.Path;
                    var t = memberinfo.GetFieldOrPropertyType();
                    if (t.IsArray)
                    {
                        // Compare arrays
                        Array arrayValue1 = memberinfo.GetValue(obj1) as Array;
                        Array arrayValue2 = memberinfo.GetValue(obj2) as Array;
                        Type elementType = t.GetElementType();
                        if (elementType == null)
                            throw new Exception("Unexpected: could not get element type of an array.");

                        int arrayLength1 = arrayValue1 == null ? 0 : arrayValue1.Length;
                        int arrayLength2 = arrayValue2 == null ? 0 : arrayValue2.Length;
                        // Two null or empty arrays count as equal and add nothing.
                        if (arrayLength1 == 0 && arrayLength2 == 0)
                            continue;

                        // Only obj1's length is written, and only when the lengths differ.
                        // Example: obj1 [1,2,3] and obj2 [1,5] give "P.Length"="3", "P[1]"="2" and
                        // "P[2]"="3". The last appears because obj2 has no item 2, so it is
                        // compared with the default 0.
                        if (arrayLength1 != arrayLength2)
                            pairs.Add(settingName + ".Length", arrayLength1.ToString(CultureInfo.InvariantCulture));

                        // Compare each array item
                        for (int i = 0; arrayValue1 != null && i < arrayLength1; i++)
                        {
                            // Only obj1's items are visited, so when obj1 is shorter only the
                            // length key records the difference.
                            string settingNameOfArrayItem = String.Format(CultureInfo.InvariantCulture, "{0}[{1}]", settingName, i);
                            object item1 = arrayValue1.GetValue(i);
                            // Indices past the end of obj2's array are compared with a fresh
                            // default, which is null for strings.
                            object item2 = arrayValue2 != null && i < arrayLength2 ? arrayValue2.GetValue(i) : SettingValuesApplicator.CreateDefault(elementType, settingName);
                            if ((ReflectionUtilities.IsAClass(elementType) || ReflectionUtilities.IsAStruct(elementType)) && !ReflectionUtilities.IsTime(elementType))
                            {
                                // Add(NameValueCollection) merges the nested differences into this
                                // result. A null class element in either array makes the recursive
                                // call throw.
                                pairs.Add(Compare(item1, item2, settingNameOfArrayItem));
                            }
                            else
                            {
                                // The static object.Equals compares boxed values by value, so
                                // equal numbers in separate boxes are not reported. A null item1
                                // is recorded with a null value.
                                if (!Equals(item1, item2))
                                    pairs.Add(settingNameOfArrayItem, item1 == null ? null : item1.ToString());
                            }
                        }
                    }
                    else
                    {
                        object value1 = memberinfo.GetValue(obj1);
                        object value2 = memberinfo.GetValue(obj2);
                        // A null class member in obj1 is skipped. A null one in obj2 is compared
                        // against a fresh default, so all of obj1's nested values that differ from
                        // the defaults are listed.
                        if ((ReflectionUtilities.IsAClass(t) || ReflectionUtilities.IsAStruct(t)) && !ReflectionUtilities.IsTime(t))
                        {
                            // Compare class contents recursively
                            if (value1 != null)
                                pairs.Add(Compare(value1, value2 ?? SettingValuesApplicator.CreateDefault(t, settingName), settingName));
                        }
                        else
                        {
                            // Scalars differing from obj2 are recorded as obj1's ToString text, or
                            // null when obj1 holds null.
                            if (!Equals(value1, value2))
                                pairs.Add(settingName, value1 == null ? null : value1.ToString());
                        }
                    }
                }
            }
            return pairs;
        }
    }
}
