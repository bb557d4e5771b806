using Lantedor.Collections.Generic;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Lantedor.Utils
{
    public class FastEnum
    {
        private static ImmutableDictionary<Type, FastEnumInfo> m_nongenericEnumInfos =
            new ImmutableDictionary<Type, FastEnumInfo>();

        public static FastEnumInfo GetEnumInfo(Type enumType)
        {
            if (m_nongenericEnumInfos.TryGetValue(enumType, out var result))
                return result;
            return m_nongenericEnumInfos.GetOrAdd(enumType, GetNonGenericEnumInfo, false);
        }

        public static object ChangeType(Type finalType, object enumValue)
        {
            return GetEnumInfo(finalType).FromObjectRaw(enumValue);
        }

        private static FastEnumInfo GetNonGenericEnumInfo(Type arg)
        {
            return (FastEnumInfo)typeof(FastEnumInfo<>).MakeGenericType(arg)
                .GetField(nameof(FastEnumInfo<int>.Instance), BindingFlags.Public | BindingFlags.Static).GetValue(null);
        }
        
        /// <summary>
        /// Returns the string representation of a constant
        /// with the <see cref="EnumToStringStyle"/>.
        /// </summary>
        /// <typeparam name="TEnum">The enumeration type</typeparam>
        /// <param name="val">The value to look up.</param>
        /// <param name="style">The <see cref="EnumToStringStyle"/> to apply.</param>
        /// <returns>The string representation</returns>
        /// <exception cref="ArgumentException"><paramref name="style"/>
        /// is not a valid <see cref="EnumToStringStyle"/>.</exception>
        public static string ToString<TEnum>(TEnum val, EnumToStringStyle style = EnumToStringStyle.Original) where TEnum : struct
        {
            return FastEnumUnconstrained<TEnum>.ToString(val, style);
        }

        /// <summary>
        /// Convert a string to a constant of the enum.
        /// </summary>
        /// <typeparam name="TEnum">The enumeration type</typeparam>
        /// <param name="val">The value to parse. Cannot be null or empty</param>
        /// <param name="ignoreCase">If true, ignores case</param>
        /// <returns>The constant value</returns>
        /// <exception cref="ArgumentException"><paramref name="val"/> is null or empty.</exception>
        public static TEnum Parse<TEnum>(string val, bool ignoreCase = false) where TEnum : struct
        {
            return FastEnumUnconstrained<TEnum>.Parse(val, ignoreCase);
        }

        /// <summary>
        /// Try convert a string to a constant of the enum
        /// <para>Null is NOT considered Empty (as per String.Empty) and will return false.</para>
        /// </summary>
        /// <typeparam name="TEnum">The type of the enum</typeparam>
        /// <param name="val">The value to try to parse</param>
        /// <param name="result">The constant we matched</param>
        /// <param name="ignoreCase">If true, ignores case</param>
        /// <returns>True if the value could be parsed</returns>
        public static bool TryParse<TEnum>(string val, out TEnum result, bool ignoreCase = false) where TEnum : struct
        {
            return FastEnumUnconstrained<TEnum>.TryParse(val, out result, ignoreCase);
        }

        /// <summary>
        /// Tells if a value is defined on the enum
        /// </summary>
        /// <typeparam name="TEnum">The enumeration type</typeparam>
        /// <param name="val">the value we searched</param>
        /// <returns>True if a constant for the value was found</returns>
        public static bool IsDefined<TEnum>(TEnum val) where TEnum : struct
        {
            return FastEnumUnconstrained<TEnum>.IsDefined(val);
        }

        /// <summary>
        /// Converts the enum constant into a long. This conversion works
        /// on any enum (unsigned or signed) as long as the values is
        /// lower than 9,223,372,036,854,775,807
        /// </summary>
        /// <param name="value">the constant to convert</param>
        /// <returns>A long</returns>
        public static long ToNumber<TEnum>(TEnum value) where TEnum : struct
        {
            return FastEnumUnconstrained<TEnum>.ToNumber(value);
        }

        /// <summary>
        /// Converts to a boxed constant of the enum's underlying type.
        /// Equivalent to doing ((object)((SByte)enumValue)) casting method.
        /// Do NOT use Convert.ChangeType() since it runs about 30 times slower
        /// (about 0.50 microseconds vs 16 microseconds)
        /// </summary>
        /// <typeparam name="TEnum">The enum type</typeparam>
        /// <param name="value">The enum constant</param>
        /// <returns>The converted value</returns>
        public static object ToBoxedUnderlyingType<TEnum>(TEnum value) where TEnum : struct
        {
            return FastEnumUnconstrained<TEnum>.ToBoxedUnderlyingType(value);
        }

        /// <summary>
        /// Converts an enumeration constant into a boxed constant. Use this method if you don't need
        /// any of the other members of this class; it will be faster.
        /// </summary>
        /// <typeparam name="TEnum">The type of an enum</typeparam>
        /// <param name="value">The value to convert</param>
        /// <returns>A boxed constant that matches the type <typeparamref name="TEnum"/></returns>
        public static object Box<TEnum>(TEnum value) where TEnum : struct
        {
            return FastEnumUnconstrained<TEnum>.Box(value);
        }

        /// <summary>
        /// Gets the attributes for an enum value
        /// </summary>
        /// <typeparam name="TEnum">The enum type</typeparam>
        /// <param name="val">The constant to look up</param>
        /// <returns>A readonly collection of attributes assigned to the
        /// specified constant</returns>
        /// <exception cref="ArgumentException"><paramref name="val"/> is
        /// not a constant of the enum.</exception>
        public static ReadOnlyCollection<Attribute> GetAttributes<TEnum>(TEnum val) where TEnum : struct
        {
            return FastEnumUnconstrained<TEnum>.GetAttributes(val);
        }

        /// <summary>
        /// Gets an attribute of the specified type for an enum value
        /// </summary>
        /// <typeparam name="TEnum">The type of the enum</typeparam>
        /// <typeparam name="TAttr">The type of the attribute to find</typeparam>
        /// <param name="val">The constant to look up</param>
        /// <returns>An instance of the attribute or null</returns>
        /// <exception cref="ArgumentException"><paramref name="val"/> is not a constant of the enum.</exception>
        public static TAttr GetAttribute<TEnum, TAttr>(TEnum val) where TEnum : struct where TAttr : Attribute
        {
            return FastEnumUnconstrained<TEnum>.GetAttribute<TAttr>(val);
        }

        public static FieldInfo GetFieldInfo<TEnum>(TEnum val) where TEnum : struct
        {
            return FastEnumUnconstrained<TEnum>.GetFieldInfo(val);
        }
    }

    /// <summary>
    /// Provides a set of ultra-fast enumeration utilities specialized for a given
    /// enumeration type (ie. this is costly to initialize for each new enum type
    /// but offers exceltional performance once it's initialized for a
    /// particular type of enumeration.)
    /// </summary>
    /// <remarks>
    /// The type of the enumeration is fixed for a given TEnum type so
    /// this removes the need to box/unbox the enumeration constant
    /// (typically extremely costly) while being fully type-safe.
    /// </remarks>
    /// <typeparam name="TEnum">The enumeration type</typeparam>
    public class FastEnum<TEnum> : FastEnumUnconstrained<TEnum> where TEnum : struct
    {
    }

    /// <summary>
    /// Provides a set of ultra-fast enumeration utilities specialized for a given
    /// enumeration type (ie. this is costly to initialize for each new enum type
    /// but offers exceltional performance once it's initialized for a
    /// particular type of enumeration.)
    /// </summary>
    /// <remarks>
    /// The type of the enumeration is fixed for a given TEnum type so
    /// this removes the need to box/unbox the enumeration constant
    /// (typically extremely costly) while being fully type-safe.
    /// </remarks>
    /// <typeparam name="TEnum">The enumeration type</typeparam>
    public class FastEnumUnconstrained<TEnum> : FastEnum
    {
        /// <summary>
        /// A rea-only collection of the names of the enumeration values
        /// </summary>
        public static ReadOnlyCollection<string> Names { get { return FastEnumInfo<TEnum>.Instance.Names; } }
        /// <summary>
        /// The underlying type of the enumeration
        /// </summary>
        public static Type UnderlyingType { get { return FastEnumInfo<TEnum>.Instance.UnderlyingType; } }

        /// <summary>
        /// True if the eunmeration is marked as a flags enumeration
        /// </summary>
        public static bool IsFlags { get { return FastEnumInfo<TEnum>.Instance.IsFlags; } }

        /// <summary>
        /// A read-only collection of the attributes applied to the enumeration type
        /// </summary>
        public static ReadOnlyCollection<Attribute> TypeAttributes { get { return FastEnumInfo<TEnum>.Instance.TypeAttributes; } }

        /// <summary>
        /// A read-only collection of the enum's constants
        /// </summary>
        public static ReadOnlyCollection<TEnum> Values { get { return FastEnumInfo<TEnum>.Instance.Values; } }

        /// <summary>
        /// Returns the string representation of a constant
        /// with the <see cref="EnumToStringStyle"/>.
        /// </summary>
        /// <param name="value">The value to look up.</param>
        /// <param name="style">The <see cref="EnumToStringStyle"/> to apply.</param>
        /// <returns>The string representation</returns>
        /// <exception cref="ArgumentException"><paramref name="style"/>
        /// is not a valid <see cref="EnumToStringStyle"/>.</exception>
        public static string ToString(TEnum value, EnumToStringStyle style = EnumToStringStyle.Original)
        {
            return FastEnumInfo<TEnum>.Instance.ToString(value, style);
        }

        /// <summary>
        /// Gets the attributes for an enum value
        /// </summary>
        /// <param name="value">The constant to look up</param>
        /// <returns>A readonly collection of attributes assigned to the
        /// specified constant</returns>
        public static ReadOnlyCollection<Attribute> GetAttributes(TEnum value)
        {
            return FastEnumInfo<TEnum>.Instance.GetAttributes(value);
        }

        /// <summary>
        /// Gets an attribute of the specified type for an enum value
        /// </summary>
        /// <typeparam name="TAttr">The type of the attribute to find</typeparam>
        /// <param name="value">The constant to look up</param>
        /// <returns>An instance of the attribute or null</returns>
        public static TAttr GetAttribute<TAttr>(TEnum value) where TAttr : Attribute
        {
            return FastEnumInfo<TEnum>.Instance.GetAttribute<TAttr>(value);
        }

        public static ReadOnlyCollection<Attribute> GetAttributes(string name)
        {
            return ((FastEnumInfo)FastEnumInfo<TEnum>.Instance).GetAttributes(name);
        }

        public static FieldInfo GetFieldInfo(TEnum val)
        {
            return FastEnumInfo<TEnum>.Instance.GetFieldInfo(val);
        }

        /// <summary>
        /// Tells if a value is defined on the enum
        /// </summary>
        /// <param name="val">the value we searched</param>
        /// <returns>True if a constant for the value was found</returns>
        public static bool IsDefined(TEnum val)
        {
            return FastEnumInfo<TEnum>.Instance.IsDefined(val);
        }        

        /// <summary>
        /// Converts the enum constant into a long. This conversion works
        /// on any enum (unsigned or signed) as long as the values is
        /// lower than 9,223,372,036,854,775,807
        /// </summary>
        /// <param name="value">the constant to convert</param>
        /// <returns>A long</returns>
        public static long ToNumber(TEnum value)
        {
            return FastEnumInfo<TEnum>.Instance.ToNumber(value);
        }

        /// <summary>
        /// Converts an enumeration constant into a boxed constant. Use this method if you don't need
        /// any of the other members of this class; it will be faster.
        /// </summary>
        /// <param name="value">The value to convert</param>
        /// <returns>A boxed constant that matches the type <typeparamref name="TEnum"/></returns>
        public static object Box(TEnum value)
        {
            return FastEnumInfo<TEnum>.Instance.Box(value);
        }

        /// <summary>
        /// Converts to a boxed constant of the enum's underlying type.
        /// Equivalent to doing ((object)((SByte)enumValue)) casting method.
        /// Do NOT use Convert.ChangeType() since it runs about 30 times slower
        /// (about 0.50 microseconds vs 16 microseconds)
        /// </summary>
        /// <param name="value">The value to convert</param>
        /// <returns>The converted value</returns>
        public static object ToBoxedUnderlyingType(TEnum value)
        {
            return FastEnumInfo<TEnum>.Instance.ToBoxedUnderlyingType(value);
        }

        /// <summary>
        /// Attempts to convert an unboxed value to a type compatible with TEnum
        /// </summary>
        /// <param name="o">The object to convert</param>
        /// <returns>The converted value</returns>
        /// <exception cref="ArgumentException" accessor="get">When <paramref name="o"/> is of a type
        /// type incompatible with TEnum</exception>
        public static TEnum FromObject(object o)
        {
            return FastEnumInfo<TEnum>.Instance.FromObject(o);
        }

        /// <summary>
        /// Attempts to convert a numeric value into its matching constant.
        /// BEWARE, this SHOULD be faster than Enum.ToObject, but it isn't.
        /// Enum.ToObject remains about 30 times faster: 1.4 microseconds
        /// versus .052 microseconds for Enum.ToObject.
        /// </summary>
        /// <typeparam name="TUnderlying">The Type of the value</typeparam>
        /// <param name="val">The value to convert</param>
        /// <returns>The enumerator constant</returns>
        /// <exception cref="InvalidOperationException" accessor="get">If TUnderlying is not the
        /// actual underlying type of TEnum</exception>
        public static TEnum FromUnderlyingType<TUnderlying>(TUnderlying val) where TUnderlying : struct
        {
            return FastEnumInfo<TEnum>.Instance.FromUnderlyingType(val);
        }

        /// <summary>
        /// Converts an enum constant to its underlying value
        /// </summary>
        /// <typeparam name="TUnderlying">The type of the underlying enum type (be careful far ulongs and longs)</typeparam>
        /// <param name="val">The enum constant to convert</param>
        /// <returns>The enum's underlying value</returns>
        /// <exception cref="InvalidOperationException" accessor="get">If TUnderlying does not match
        /// the actual underlying type of the enum</exception>
        public static TUnderlying ToUnderlyingType<TUnderlying>(TEnum val) where TUnderlying : struct
        {
            return FastEnumInfo<TEnum>.Instance.ToUnderlyingType<TUnderlying>(val);
        }

        /// <summary>
        /// Convert a string to a constant of the enum.
        /// </summary>
        /// <param name="val">The value to parse. Cannot be null or empty</param>
        /// <param name="ignoreCase">If true, ignores case</param>
        /// <returns>The constant value</returns>
        /// <exception cref="ArgumentException"><paramref name="val"/> is null or empty.</exception>
        public static TEnum Parse(string val, bool ignoreCase = false)
        {
            return FastEnumInfo<TEnum>.Instance.Parse(val, ignoreCase);
        }

        /// <summary>
        /// Try convert a string to a constant of the enum
        /// <para>Null is NOT considered Empty (as per String.Empty) and will return false.</para>
        /// </summary>
        /// <param name="val">The value to try to parse</param>
        /// <param name="result">The constant we matched</param>
        /// <param name="ignoreCase">If true, ignores case</param>
        /// <returns>True if the value could be parsed</returns>
        public static bool TryParse(string val, out TEnum result, bool ignoreCase = false)
        {
            return FastEnumInfo<TEnum>.Instance.TryParse(val, out result, ignoreCase);
        }
    }

    public abstract class FastEnumInfo
    {
        protected class EnumValueInfo
        {
            public FieldInfo Field;
            public string[] StringRepresentations;
            public object BoxedEnumValue, BoxedUnderlyingValue;
            public ReadOnlyCollection<Attribute> Attributes;
        }

        public abstract ReadOnlyCollection<string> Names { get; }
        public abstract Type UnderlyingType { get; }

        public abstract bool IsFlags { get; }

        public abstract ReadOnlyCollection<Attribute> TypeAttributes { get; }

        public abstract string ToString(object value, EnumToStringStyle style = EnumToStringStyle.Original);
        public abstract ReadOnlyCollection<Attribute> GetAttributes(object enumValue);
        public abstract TAttr GetAttribute<TAttr>(object enumValue) where TAttr : Attribute;
        public abstract ReadOnlyCollection<Attribute> GetAttributes(string name);
        public abstract FieldInfo GetFieldInfo(object enumValue);
        public abstract bool IsDefined(object enumValue);
        public abstract long ToNumber(object enumValue);
        public abstract object ToBoxedUnderlyingType(object enumValue);
        public abstract object ParseRaw(string val, bool ignoreCase = false);
        public abstract object FromObjectRaw(object val, bool ignoreCaseIfString = false);
        public abstract bool TryParse(string val, out object result, bool ignoreCase = false);
    }

    public sealed class FastEnumInfo<TEnum> : FastEnumInfo
    {
        public static readonly FastEnumInfo<TEnum> Instance = new FastEnumInfo<TEnum>();

        private readonly Dictionary<string, TEnum> m_ignoreCaseParse, m_caseSensitiveParse;
        private readonly Dictionary<TEnum, EnumValueInfo> m_valueInfos;
        private readonly Func<long, TEnum> m_intToEnumConverter;
        private readonly Func<TEnum, long> m_enumToIntConverter;
        private readonly Func<TEnum, object> m_enumToBoxedUnderlyingConverter;
        private readonly object m_underlyingToEnumConverter;
        private readonly object m_enumToUnderlyingConverter;

        public override ReadOnlyCollection<string> Names { get; }
        public override Type UnderlyingType { get; }

        public override bool IsFlags { get; }

        public override ReadOnlyCollection<Attribute> TypeAttributes { get; }

        public ReadOnlyCollection<TEnum> Values { get; }

        private FastEnumInfo()
        {
            if (!typeof(TEnum).IsEnum)
                throw new InvalidOperationException("TEnum must be an enum");
            UnderlyingType = Enum.GetUnderlyingType(typeof(TEnum));
            if (UnderlyingType == null)
                throw new Exception("GetUnderlyingType failed");
            Values = new ReadOnlyCollection<TEnum>((TEnum[])Enum.GetValues(typeof(TEnum)));
            Names = new ReadOnlyCollection<string>(Enum.GetNames(typeof(TEnum)));
            m_caseSensitiveParse = new Dictionary<string, TEnum>(StringComparer.Ordinal);
            m_ignoreCaseParse = new Dictionary<string, TEnum>(StringComparer.OrdinalIgnoreCase);
            m_valueInfos = new Dictionary<TEnum, EnumValueInfo>();
            TypeAttributes = new ReadOnlyCollection<Attribute>(typeof(TEnum).GetCustomAttributes().ToArray());
            IsFlags = TypeAttributes.OfType<FlagsAttribute>().Any();

            ParameterExpression parm = Expression.Parameter(typeof(long));
            m_intToEnumConverter = Expression.Lambda<Func<long, TEnum>>(
                Expression.Convert(Expression.Convert(parm, UnderlyingType), typeof(TEnum)), parm).Compile();

            parm = Expression.Parameter(typeof(TEnum));
            m_enumToIntConverter = Expression.Lambda<Func<TEnum, long>>(
                Expression.Convert(Expression.Convert(parm, UnderlyingType), typeof(long)), parm).Compile();

            parm = Expression.Parameter(typeof(TEnum));
            m_enumToBoxedUnderlyingConverter = Expression.Lambda<Func<TEnum, object>>(
                Expression.Convert(Expression.Convert(parm, UnderlyingType), typeof(object)), parm).Compile();

            parm = Expression.Parameter(typeof(TEnum));
            m_enumToUnderlyingConverter = Expression.Lambda(
                typeof(Func<,>).MakeGenericType(typeof(TEnum), UnderlyingType),
                Expression.Convert(parm, UnderlyingType), parm).Compile();

            parm = Expression.Parameter(UnderlyingType);
            m_underlyingToEnumConverter = Expression.Lambda(
                typeof(Func<,>).MakeGenericType(UnderlyingType, typeof(TEnum)),
                Expression.Convert(parm, typeof(TEnum)), parm).Compile();

            foreach (var nam in Names)
            {
                var val = (TEnum)Enum.Parse(typeof(TEnum), nam);
                var canDistinguish = val.ToString().Equals(nam);
                var strings = new string[4];
                for (int i = 0; i < strings.Length; i++)
                {
                    strings[i] = GetString(val, nam, (EnumToStringStyle)i);
                }

                var fieldInfo = typeof(TEnum).GetField(nam, BindingFlags.Public | BindingFlags.Static);
                if (fieldInfo == null)
                    throw new Exception("GetField failed");
                var attributes = new ReadOnlyCollection<Attribute>(fieldInfo.GetCustomAttributes(false).Cast<Attribute>().ToArray());
                m_caseSensitiveParse[nam] = val;
                m_ignoreCaseParse[nam] = val;
                if (canDistinguish)
                    m_valueInfos[val] = new EnumValueInfo
                    {
                        Attributes = attributes,
                        StringRepresentations = strings,
                        Field = fieldInfo,
                        BoxedEnumValue = val,
                        BoxedUnderlyingValue = Convert.ChangeType(val, UnderlyingType)
                    };
            }

        }
        public string ToString(TEnum value, EnumToStringStyle style = EnumToStringStyle.Original)
        {
            if (!FastEnum.IsDefined(style))
                throw new ArgumentException("Invalid style", "style");
            EnumValueInfo info;
            if (!m_valueInfos.TryGetValue(value, out info))
            {
                var asString = value.ToString();
                return GetString(value, asString, style);
            }
            return info.StringRepresentations[(int)style];
        }


        public ReadOnlyCollection<Attribute> GetAttributes(TEnum value)
        {
            return m_valueInfos[value].Attributes;
        }


        public TAttr GetAttribute<TAttr>(TEnum value) where TAttr : Attribute
        {
            return (TAttr)GetAttributes(value).FirstOrDefault(a => a is TAttr);
        }

        public FieldInfo GetFieldInfo(TEnum val)
        {
            return m_valueInfos[val].Field;
        }

        private string GetString(TEnum val, string str, EnumToStringStyle style)
        {
            switch (style)
            {
                case EnumToStringStyle.UpperCase:
                    return str.ToUpperInvariant();
                case EnumToStringStyle.LowerCase:
                    return str.ToLowerInvariant();
                case EnumToStringStyle.Numeric:
                    return Convert.ChangeType(val, UnderlyingType).ToString();
                default: return str;
            }
        }

        public bool IsDefined(TEnum val)
        {
            return m_valueInfos.ContainsKey(val);
        }

        public long ToNumber(TEnum value)
        {
            return m_enumToIntConverter(value);
        }

        public object Box(TEnum value)
        {
            EnumValueInfo info;
            if (m_valueInfos.TryGetValue(value, out info))
                return info.BoxedEnumValue;
            return value;
        }

        public object ToBoxedUnderlyingType(TEnum value)
        {
            EnumValueInfo info;
            if (m_valueInfos.TryGetValue(value, out info))
                return info.BoxedUnderlyingValue;
            return m_enumToBoxedUnderlyingConverter(value);
        }

        public TEnum FromObject(object o, bool ignoreCaseIfString = false)
        {
            if (o is string asStr)
                return Parse(asStr, ignoreCaseIfString);
            if (o is TEnum)
                return (TEnum)o;
            return m_intToEnumConverter(Convert.ToInt64(o));
        }

        public TEnum FromUnderlyingType<TUnderlying>(TUnderlying val) where TUnderlying : struct
        {
            var conv = m_underlyingToEnumConverter as Func<TUnderlying, TEnum>;
            if (conv == null)
                throw new InvalidOperationException("The underlying type of " + typeof(TEnum).Name + " is " + UnderlyingType.Name + "!");
            return conv(val);
        }

        public TUnderlying ToUnderlyingType<TUnderlying>(TEnum val) where TUnderlying : struct
        {
            var conv = m_enumToUnderlyingConverter as Func<TEnum, TUnderlying>;
            if (conv == null)
                throw new InvalidOperationException("The underlying type of " + typeof(TEnum).Name + " is " + UnderlyingType.Name + "!");
            return conv(val);
        }

        public TEnum Parse(string val, bool ignoreCase = false)
        {
            if (TryParse(val, out var retVal, ignoreCase))
                return retVal;
            throw new ArgumentException("Not a valid value", nameof(val));
        }

        public bool TryParse(string val, out TEnum result, bool ignoreCase = false)
        {
            if (val == null)
            {
                result = default(TEnum);
                return false;
            }
            var table = ignoreCase ? m_ignoreCaseParse : m_caseSensitiveParse;
            return table.TryGetValue(val, out result);
        }

        public override string ToString(object value, EnumToStringStyle style = EnumToStringStyle.Original)
        {
            return ToString(FromObject(value), style);
        }

        public override ReadOnlyCollection<Attribute> GetAttributes(object enumValue)
        {
            return GetAttributes(FromObject(enumValue));
        }

        public override TAttr GetAttribute<TAttr>(object enumValue)
        {
            return GetAttribute<TAttr>(FromObject(enumValue));
        }

        public override ReadOnlyCollection<Attribute> GetAttributes(string name)
        {
            return GetAttributes(Parse(name, true));
        }

        public override FieldInfo GetFieldInfo(object enumValue)
        {
            return GetFieldInfo(FromObject(enumValue));
        }

        public override bool IsDefined(object enumValue)
        {
            return IsDefined(FromObject(enumValue));
        }

        public override long ToNumber(object enumValue)
        {
            return ToNumber(FromObject(enumValue));
        }

        public override object ToBoxedUnderlyingType(object enumValue)
        {
            return ToBoxedUnderlyingType(FromObject(enumValue));
        }

        public override object ParseRaw(string val, bool ignoreCase = false)
        {
            return Box(Parse(val, ignoreCase));
        }

        public override object FromObjectRaw(object o, bool ignoreCaseIfString = false)
        {
            return Box(FromObject(o, ignoreCaseIfString));
        }

        public override bool TryParse(string val, out object result, bool ignoreCase = false)
        {
            if (TryParse(val, out TEnum typedResult, ignoreCase))
            {
                result = Box(typedResult);
                return true;
            }
            result = null;
            return false;
        }
    }
}
