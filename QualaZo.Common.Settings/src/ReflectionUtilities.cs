/*
 * Classifies types so settings code can decide whether to treat a value as a scalar or as an
 * object whose members are walked by path.
 */
using System;
using System.Reflection;

namespace QualaZo.Common.Settings
{
    internal class ReflectionUtilities
    {
        /// <summary>
        /// DateTime, TimeSpan and decimal are non-primitive value types, so they count as structs
        /// here. Enums and primitives such as int do not.
        /// </summary>
        public static bool IsAStruct(Type type)
        {
            return type.IsValueType && !type.IsPrimitive && !type.IsEnum;
        }

        public static bool IsAClass(Type type)
        {
            // Every reference type except string passes, including arrays and delegates.
            return type.IsClass && type != typeof(string);
        }

        public static bool IsStructOrClass(Type type)
        {
            return IsAStruct(type) || IsAClass(type);
        }

        public static bool IsTime(Type type)
        {
            return type == typeof(TimeSpan) || type == typeof(DateTime);
        }

        public static SettingsAttribute GetSettingAttribute(MemberInfo memberInfo)
        {
            return Attribute.GetCustomAttribute(memberInfo, typeof(SettingsAttribute)) as SettingsAttribute;
        }
    }
}
