/*
 * Reflection helpers that let a property and a field be treated the same way. Each accessor first
 * tries PropertyInfo, then FieldInfo, and throws for any other kind of member. GetMemberInfos
 * builds the combined member list that AssemblySetting scans for setting attributes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace QualaZo.Common.Settings
{
    /// <summary>
    /// This class extends and add methods to the <see cref="System.Reflection.MemberInfo"/> object.
    /// </summary>
    public static class MemberInfoExtension
    {
        /// <summary>
        /// Returns an array containing all the members of a type.
        /// </summary>
        /// <param name="type">Type to get its members.</param>
        /// <param name="bindingFlags">Used to get a subset of the member variables.</param>
        /// <returns>An array containing all the members of a type.</returns>
        public static MemberInfo[] GetMemberInfos(this Type type, BindingFlags bindingFlags)
        {
            //Support Properties and Fields.
            List<MemberInfo> memberInfos = new List<MemberInfo>();

            // Properties are added before fields, and this order carries through to the order of
            // the resulting variable list.
            PropertyInfo[] propertyInfos = type.GetProperties(bindingFlags);
            foreach (PropertyInfo memberInfo in propertyInfos)
            {
                memberInfos.Add(memberInfo);
            }

            FieldInfo[] fieldInfos = type.GetFields(bindingFlags);
            foreach (FieldInfo memberInfo in fieldInfos)
            {
                memberInfos.Add(memberInfo);
            }
            return memberInfos.ToArray();
        }

        /// <summary>
        /// Methods, events, nested types and constructors reach the throw at the end.
        /// </summary>
        public static Type GetFieldOrPropertyType(this MemberInfo memberInfo)
        {
            PropertyInfo propertyInfo = memberInfo as PropertyInfo;
            if (propertyInfo != null)
            {
                return propertyInfo.PropertyType;
            }

            FieldInfo fieldInfo = memberInfo as FieldInfo;
            if (fieldInfo != null)
            {
                return fieldInfo.FieldType;
            }
            throw new Exception("Should be a field or a property info.");
        }

        public static object GetValue(this MemberInfo memberInfo, object obj)
        {
            PropertyInfo propertyInfo = memberInfo as PropertyInfo;
            if (propertyInfo != null)
            {
                // The null index arguments mean only non-indexed properties are handled. Pass null
                // as obj for static members.
                return propertyInfo.GetValue(obj, null);
            }

            FieldInfo fieldInfo = memberInfo as FieldInfo;
            if (fieldInfo != null)
            {
                return fieldInfo.GetValue(obj);
            }
            throw new Exception("Should be a field or a property info.");
        }

        public static void SetValue(this MemberInfo memberInfo, object obj, object value)
        {
            PropertyInfo propertyInfo = memberInfo as PropertyInfo;
            if (propertyInfo != null)
            {
                // Same rules as GetValue: a non-indexed property, and a null obj for static
                // members.
                propertyInfo.SetValue(obj, value, null);
                return;
            }

            FieldInfo fieldInfo = memberInfo as FieldInfo;
            if (fieldInfo != null)
            {
                fieldInfo.SetValue(obj, value);
                return;
            }
            throw new Exception("Should be a field or a property info.");
        }

        /// <summary>
        /// A property counts as read-only when it has no setter or its setter is private. SetMethod
        /// also returns non-public setters, so { get; private set; } gives true while { get;
        /// internal set; } gives false.
        /// </summary>
        public static bool IsReadonly(this MemberInfo memberInfo)
        {
            PropertyInfo propertyInfo = memberInfo as PropertyInfo;
            if (propertyInfo != null)
            {
                MethodInfo methodInfo = propertyInfo.SetMethod;
                return methodInfo == null || methodInfo.IsPrivate;
            }

            FieldInfo fieldInfo = memberInfo as FieldInfo;
            if (fieldInfo != null)
            {
                // Only readonly fields are init-only. A const field is a literal, not init-only,
                // so it returns false here.
                return fieldInfo.IsInitOnly;
            }
            throw new Exception("Should be a field or a property info.");
        }

        public static bool IsWriteOnly(this MemberInfo memberInfo)
        {
            PropertyInfo propertyInfo = memberInfo as PropertyInfo;
            if (propertyInfo != null)
            {
                // CanRead is true even for a private getter, so only a property with no getter at
                // all counts as write-only.
                return !propertyInfo.CanRead;
            }
            
            FieldInfo fieldInfo = memberInfo as FieldInfo;
            if (fieldInfo != null)
            {
                // Fields can always be read, so they are never write-only.
                return false;
            }
            throw new Exception("Should be a field or a property info.");
        }

        /// <summary>
        /// Whether a type or a property carries [Obfuscation(Exclude = true)].
        /// </summary>
        public static bool HasObfuscationExclude(this MemberInfo memberInfo)
        {
            Type type = memberInfo as Type;
            if (type != null)
            {
                return Utilities.Reflection.ReflectionUtilities.HasObfuscationExclude(type);
            }
            return Utilities.Reflection.ReflectionUtilities.HasObfuscationExclude((PropertyInfo)memberInfo);
        }

        /// <summary>
        /// Lets callers use extension syntax while the lookup stays in one place.
        /// </summary>
        public static SettingsAttribute GetSettingAttribute(this MemberInfo memberInfo)
        {
            return ReflectionUtilities.GetSettingAttribute(memberInfo);
        }
    }
}
