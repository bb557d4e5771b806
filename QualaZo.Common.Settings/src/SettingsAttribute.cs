using QualaZo.Common.Utilities.Messages;
using QualaZo.Common.Utilities.RegexUtilities;
using System;
using System.Reflection;

namespace QualaZo.Common.Settings
{
    /// <summary>
    /// Added to fields or to types that will be used to initialize the setting manager. <br/>
    /// The settings manager loads settings from this attribute and let the user modify them through a GUI. The settings can also be saved and loaded from a file.
    /// <example>
    /// For <see cref="Field"/> example:
    /// <code>[<see cref="SettingsAttribute"/>(<see cref="SettingsAttribute.Path"/> = "SampleFieldPath", <see cref="SettingsAttribute.Comment"/> = "Sample Test 1")]
    ///    public static string SampleFieldPath;
    /// </code>
    /// </example>
    /// </summary>
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class SettingsAttribute : Attribute
    {
        private bool m_invisible = true;
        private string m_comment;

        /// <summary>
        /// The path of the setting.<br/>
        /// The Path can also be the Section in the Form if <see cref="DisplayAsTreeNode"/> is set to true.<br/>
        /// <remarks>
        /// Make sure that all the settings path of the setting tree don't overlap.
        /// (ie: not settings path like Mix.Group1.Delay and Mix.Group1 at the same time).<br/>
        /// Make sure that all the settings setup have a Path attribute.
        /// </remarks>
        /// <seealso cref="DisplayAsTreeNode"/>
        /// <seealso href="http://msdn2.microsoft.com/en-us/library/aa645677(vs.71).aspx">Vocabulary of the settings initializer section in the readme.</seealso>
        /// </summary>
        private readonly string m_path;

        /// <summary>
        /// Defines if the setting will appear grayed out on the SettingForm.
        /// Default value is false.
        /// </summary>
        public bool ReadOnly { get; set; }

        /// <summary>
        /// Defines if the setting will not appear on the SettingForm.<br/>
        /// Default value is true.
        /// <remarks>
        /// For efficiency, whenever this flag is set, the setting will still be read, but not displayed.<br/>
        /// </remarks>
        /// </summary>
        public bool Invisible
        {
            get { return m_invisible; }
            set { m_invisible = value; }
        }

        /// <summary>
        /// If this flag is set to true and the <see cref="Path"/> is a section, the settings defined in it will be displayed in a tree view.
        /// </summary>
        /// <remarks>
        /// Sample path should be "NVSys.Setups.Setup1"<br/>
        /// Also you can specify the type Struct<br/>
        /// Please look to MockUpSettings for more examples.<br/>
        /// This flag is not necessary if the setting is defined as an Instance setting. <seealso cref="SettingsInterop.AddInstanceSetting(string, string, string, object, object)"/>
        /// </remarks>
        /// <seealso href="http://msdn2.microsoft.com/en-us/library/aa645677(vs.71).aspx">Vocabulary of the settings initializer section in the readme.</seealso>
        public bool DisplayAsTreeNode { get; set; }

        /// <summary>
        /// Shows the comment near the setting on the SettingForm.
        /// </summary>
        /// <remarks>
        /// A '.' is automatically added at the end of the setting comment.<br/>
        /// </remarks>
        public string Comment
        {
            get { return m_comment; }
            set
            {
                m_comment = value;
                if (!m_comment.EndsWith("."))
                {
                    m_comment += '.';
                }
                if (!double.IsNaN(m_minimum))
                {
                    m_comment += " Minimum: " + m_minimum + ".";
                }
                if (!double.IsNaN(m_maximum))
                {
                    m_comment += " Maximum: " + m_maximum + ".";
                }
            }
        }

        /// <summary>
        /// The path of the setting.<br/>
        /// The Path can also be the Section in the Form if <see cref="DisplayAsTreeNode"/> is set to true.<br/>
        /// <remarks>
        /// Make sure that all the settings path of the setting tree don't overlap.
        /// (ie: not settings path like Mix.Group1.Delay and Mix.Group1 at the same time).<br/>
        /// Make sure that all the settings setup have a Path attribute.
        /// </remarks>
        /// <seealso cref="DisplayAsTreeNode"/>
        /// <seealso href="http://msdn2.microsoft.com/en-us/library/aa645677(vs.71).aspx">Vocabulary of the settings initializer section in the readme.</seealso>
        /// </summary>
        public string Path
        {
            get { return m_path; }
        }

        /// <summary>
        /// The minimum value of a setting.<br/>
        /// Supported on integer and floating point values.<br/>
        /// </summary>
        public double Minimum
        {
            get { return m_minimum; }
            set
            {
                m_minimum = value;
                if (!double.IsNaN(m_minimum))
                {
                    m_comment += " Minimum: " + m_minimum + ".";
                }
            }
        }

        /// <summary>
        /// The maximum value of a setting.<br/>
        /// Supported on integer and floating point values.<br/>
        /// </summary>
        public double Maximum
        {
            get { return m_maximum; }
            set
            {
                m_maximum = value;
                if (!double.IsNaN(m_maximum))
                {
                    m_comment += " Maximum: " + m_maximum + ".";
                }
            }
        }

        private double m_minimum = double.NaN;
        private double m_maximum = double.NaN;

        public RegexType RegularExpression { get; set; }
        
        public SettingsAttribute(string pPath)
        {
            m_path = pPath;
        }

        /// <summary>
        /// If a settings attribute is in the .Debug section, it is considered to be not supported.
        /// </summary>
        /// <returns></returns>
        public bool IsSupported(MemberInfo pMemberInfo, bool pIsStructMember)
        {
            if (m_path.IndexOf(".Debug.") != -1)
            {
                // We don't want to see the debug values to the user.
                return false;
            }

            bool structSupported = false;
            bool classSupported = false;
            bool isArray = false;
            if (pMemberInfo is FieldInfo)
            {
                FieldInfo fieldInfo = (FieldInfo) pMemberInfo;
                structSupported = ReflectionUtilities.IsAStruct(fieldInfo.FieldType);
                classSupported = ReflectionUtilities.IsAClass(fieldInfo.FieldType);
                isArray = fieldInfo.FieldType.IsArray;
                if ((structSupported || classSupported) && (!fieldInfo.FieldType.IsPublic && !fieldInfo.FieldType.IsNestedPublic))
                {
                    Log.LogError(SettingsInterop.SourceName, string.Format("Struct {0} is not public - Not supported", ((FieldInfo) pMemberInfo).FieldType), null);
                    return false;
                }
            }
            else if (pMemberInfo is PropertyInfo)
            {
                PropertyInfo propertyInfo = (PropertyInfo) pMemberInfo;
                structSupported = ReflectionUtilities.IsAStruct(propertyInfo.PropertyType);
                classSupported = ReflectionUtilities.IsAClass(propertyInfo.PropertyType);
                isArray = propertyInfo.PropertyType.IsArray;
                if ((structSupported || classSupported) && (!propertyInfo.PropertyType.IsPublic && !propertyInfo.PropertyType.IsNestedPublic))
                {
                    Log.LogError(SettingsInterop.SourceName, string.Format("Struct {0} is not public - Not supported", ((PropertyInfo) pMemberInfo).PropertyType), null);
                    return false;
                }
            }
            else
            {
                if (!pIsStructMember && m_path.IndexOf('.') == -1)
                {
                    Log.LogError(SettingsInterop.SourceName, string.Format("{0} {1} Path should contain a '.' - Not supported", pMemberInfo.MemberType, m_path), null);
                    return false;
                }
                if (pIsStructMember && m_path.IndexOf('.') != -1)
                {
                    Log.LogError(SettingsInterop.SourceName, string.Format("{0} {1} Member Path can not contain a '.' - Not supported", pMemberInfo.MemberType, m_path), null);
                    return false;
                }
            }

            if (DisplayAsTreeNode && ((!structSupported && !classSupported) || (isArray)))
            {
                Log.LogError(SettingsInterop.SourceName, string.Format("{0} {1} Only scalar structs can support DisplayAsTreeNode - Not supported", pMemberInfo.MemberType, m_path), null);
                return false;
            }

            if (pMemberInfo is FieldInfo)
            {
                return IsFieldSupported((FieldInfo) pMemberInfo, pIsStructMember);
            }
            if (pMemberInfo is PropertyInfo)
            {
                return IsPropertySupported((PropertyInfo) pMemberInfo, pIsStructMember);
            }
            return true;
        }

        private bool IsFieldSupported(FieldInfo pFieldInfo, bool pIsStructMember)
        {
            if (pFieldInfo.IsStatic == pIsStructMember)
            {
                Log.LogError(SettingsInterop.SourceName, string.Format("{0} {1} has to be static - Not supported", pFieldInfo.MemberType, m_path), null);
                return false;
            }

            if (pFieldInfo.IsStatic)
            {
                if (pFieldInfo.IsInitOnly || pFieldInfo.IsLiteral)
                {
                    Log.LogError(SettingsInterop.SourceName, string.Format("{0} {1} cannot be const or readonly - Not supported", pFieldInfo.MemberType, m_path), null);
                    return false;
                }
            }

            if (!IsTypeSupported(pFieldInfo.FieldType))
            {
                Log.LogError(SettingsInterop.SourceName, string.Format("{0} {1} Type: {2} - Not supported", pFieldInfo.MemberType, m_path, pFieldInfo.FieldType), null);
                return false;
            }
            return true;
        }

        private bool IsPropertySupported(PropertyInfo pPropertyInfo, bool pIsStructMember)
        {
            if (!pPropertyInfo.CanRead || !pPropertyInfo.CanWrite)
            {
                Log.LogError(SettingsInterop.SourceName, string.Format("{0} {1} Has to be Read Write - Not supported", pPropertyInfo.MemberType, m_path), null);
                return false;
            }

            if (pPropertyInfo.GetAccessors(true)[0].IsStatic == pIsStructMember)
            {
                Log.LogError(SettingsInterop.SourceName, string.Format("{0} {1} has to be static - Not supported", pPropertyInfo.MemberType, m_path), null);
                return false;
            }

            if (!IsTypeSupported(pPropertyInfo.PropertyType))
            {
                Log.LogError(SettingsInterop.SourceName, string.Format("{0} {1} Type: {2} - Not supported", pPropertyInfo.MemberType, m_path, pPropertyInfo.PropertyType), null);
                return false;
            }
            return true;
        }

        private static bool IsTypeSupported(Type pType)
        {
            switch (pType.ToString())
            {
                case "System.String":
                case "System.Boolean":
                case "System.Int32":
                case "System.Int16":
                case "System.Int64":
                case "System.Byte":
                case "System.Decimal":
                case "System.Single":
                case "System.Double":
                case "System.DateTime":
                case "System.TimeSpan":
                {
                    return true; // Type is string or is a simple value type
                }
            }

            if (pType.IsEnum)
            {
                return true;
            }

            if (ReflectionUtilities.IsAStruct(pType) || ReflectionUtilities.IsAClass(pType))
            {
                return true;
            }

            if (pType.IsArray && IsTypeSupported(pType.GetElementType()))
            {
                return true;
            }

            return false;
        }
    }
}
