/*
 * Wraps one configurable value for display and editing in the settings form. The value can be a
 * top-level member described by a settings attribute, a member of a struct or class setting, an
 * array element, or a stand-alone object. Each instance keeps a committed value, a default, and a
 * pending user-interface value that stays null until an edit differs from the committed one.
 * UpdateValue commits the pending value and UpdateToDefaultValue restores the default. Children
 * are built through StructVariables and ArrayVariables, which take their path, default and value
 * from the parent, and an edited struct member writes itself back into its parent's pending
 * object. GetControl picks the panel that edits the variable, and VariableList looks variables up
 * by path.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using QualaZo.Common.Utilities.Reflection;
using QualaZo.Common.Utilities.RegexUtilities;
using QualaZo.Common.Utilities.Messages;

namespace QualaZo.Common.Settings
{
    public class Variable
    {
        /// <summary>
        /// Only toggled by ToggleIsExpanded or seeded from the parent's expansion array; IsExpanded
        /// ignores it for variables that are not collapsible.
        /// </summary>
        private bool m_isExpanded;
        /// <summary>
        /// When true, Invisible reports false even for settings whose attribute marks them
        /// invisible.
        /// </summary>
        private bool m_showAllSettings;
        private object m_defaultValue;
        private object m_value;
        /// <summary>
        /// Pending edit from the form; null means nothing is waiting, which is what IsValueUpToDate
        /// reports.
        /// </summary>
        private object m_userInterfaceValue = null;
        /// <summary>
        /// For arrays, an Array whose element i+1 holds the expanded state read by the item at
        /// index i; see the array item constructor.
        /// </summary>
        private object m_userInterfaceExpanded;
        private readonly MemberInfo m_memberInfo;
        /// <summary>
        /// Type used when there is no member info: array items, stand-alone values and top-level
        /// variables.
        /// </summary>
        private Type m_classType;
        private readonly SettingsAttribute m_settingsAttribute;

        public bool Collapsible
        {
            // Arrays and struct or class values shown as a nested group can fold; a struct
            // displayed as a tree node has no fold of its own.
            get { return (IsStructOrClass && !DisplayAsTreeNode) || IsArray; }
        }

        /// <summary>
        /// Gets whether or not the variable is expanded.
        /// </summary>
        /// <returns>True if collapsible and expanded, false if collapsible and collapsed, otherwise true.</returns>
        public bool IsExpanded
        {
            get { return !Collapsible || m_isExpanded; }
        }

        public string LabelName
        {
            get
            {
                // Array items get their bracketed suffix, e.g. "Root.Items[2][3]" yields "[2][3]";
                // other paths get the text after the last dot, e.g. "Root.Name" yields "Name", and
                // a path without dots is returned whole.
                if (Path.EndsWith("]"))
                {
                    int k = Path.LastIndexOf('[');

                    // goes back in the possible array indexes
                    while (k > 0 && Path[k - 1] == ']')
                    {
                        k = Path.Substring(0, k).LastIndexOf('[');
                    }
                    return Path.Substring(k);
                }
                else
                {
                    return Path.Substring(Path.LastIndexOf('.') + 1);
                }
            }
        }

        public AssemblySetting AssemblySetting
        {
            get;
            private set;
        }

        public Variable Parent
        {
            get;
            private set;
        }

        public bool ReadOnly
        {
            get { return m_settingsAttribute != null && m_settingsAttribute.ReadOnly; }
        }

        public bool DisplayAsTreeNode
        {
            get
            {
                // Tree-node display is inherited as an AND down the chain, so every ancestor must
                // also be a tree node; without an attribute the answer is false.
                if (m_settingsAttribute != null && Parent != null)
                {
                    return m_settingsAttribute.DisplayAsTreeNode && Parent.DisplayAsTreeNode;
                }
                return m_settingsAttribute != null && m_settingsAttribute.DisplayAsTreeNode;
            }
        }

        public bool Invisible
        {
            get { return m_settingsAttribute != null && !m_showAllSettings && m_settingsAttribute.Invisible; }
        }

        public string Comment
        {
            get { return m_settingsAttribute != null ? m_settingsAttribute.Comment : string.Empty; }
        }

        public double Minimum
        {
            // NaN signals that no bound is set when there is no attribute; the setter below is
            // then a no-op.
            get { return (m_settingsAttribute != null) ? m_settingsAttribute.Minimum : double.NaN; }
            set
            {
                if (m_settingsAttribute != null)
                {
                    m_settingsAttribute.Minimum = value;
                }
            }
        }

        public double Maximum
        {
            get { return (m_settingsAttribute != null) ? m_settingsAttribute.Maximum : double.NaN; }
            set
            {
                if (m_settingsAttribute != null)
                {
                    m_settingsAttribute.Maximum = value;
                }
            }
        }

        public RegexType RegularExpression
        {
            get { return (m_settingsAttribute != null) ? m_settingsAttribute.RegularExpression : RegexType.None; }
            set
            {
                if (m_settingsAttribute != null)
                {
                    m_settingsAttribute.RegularExpression = value;
                }
            }
        }

        public string Name
        {
            get { return (m_memberInfo != null) ? m_memberInfo.Name : null; }
        }

        public bool IsStructOrClass
        {
            get
            {
                // Arrays are tested first so an array type is never treated as a class here,
                // keeping Collapsible and GetControl on the array path.
                if (IsArray)
                {
                    return false;
                }
                return (ReflectionUtilities.IsAStruct(Type) || ReflectionUtilities.IsAClass(Type));
            }
        }

        public bool IsArray
        {
            get { return Type.IsArray; }
        }

        public object DefaultValue
        {
            get { return m_defaultValue; }
        }

        public object Value
        {
            get
            {
                // Struct members and array items hold their own copy in m_value; only a parentless
                // member-backed variable reads through the member with a null target.
                if (Parent != null)
                {
                    return m_value;
                }
                if (m_memberInfo != null)
                {
                    return m_memberInfo.GetValue(null);
                }

                return m_value;
            }
            set
            {
                try
                {
                    // Null is ignored, so this setter cannot clear a value; UpdateToDefaultValue
                    // with a null default therefore leaves the current value in place.
                    if (value == null)
                    {
                        return;
                    }
                    if (Parent != null)
                    {
                        m_value = value;
                    }
                    else if (m_memberInfo != null)
                    {
                        m_memberInfo.SetValue(null, value);
                    }
                    else
                    {
                        m_value = value;
                    }
                }
                catch (System.Threading.ThreadAbortException)
                {
                }
                catch (Exception ex)
                {
                    // Failures while writing are logged and not rethrown, so callers see no error
                    // and the old value stays.
                    Log.LogError(SettingsInterop.SourceName, "SetValue", ex);
                }
            }
        }

        /// <summary>
        /// Writes into the array object returned by Value, so the element changes in place without
        /// assigning a new array; checks run in order: array type, allocated, actually an Array,
        /// index within 0..Length-1.
        /// </summary>
        public void SetIndexValue(int index, object value)
        {
            if (!IsArray)
            {
                throw new Exception("Cannot set an array element on a variable that is not an array.");
            }
            object actualValue = Value;
            if (actualValue == null)
            {
                throw new Exception("Cannot set an element of an array if the array has not yet been allocated.");
            }
            if (!(actualValue is Array))
            {
                throw new Exception("variable does not seem to be an array even if it has been detected as an array when analyzing the assembly");
            }
            if (index < 0   || index >= ((Array)actualValue).Length)
            {
                throw new Exception("Index is out of bound.");
            }
            (actualValue as Array).SetValue(value, index);
        }

        public object UserInterfaceValue
        {
            // The form reads the pending edit when one exists, else the committed value.
            get { return m_userInterfaceValue ?? Value; }
            set
            {
                if (IsArray)
                {
                    // A null array clears the pending edit.
                    if (value == null)
                    {
                        m_userInterfaceValue = null;
                        return;
                    }
                    Array newValue = value as Array;
                    Array actualValue = (m_userInterfaceValue != null) ? m_userInterfaceValue as Array : Value as Array;

                    // An edit is stored without element comparison when there is no array to
                    // compare against or the lengths differ, e.g. growing from 3 to 4 elements.
                    if (actualValue == null || newValue.Length != actualValue.Length)
                    {
                        m_userInterfaceValue = value;
                        return;
                    }
                    // The first null or unequal element stores the edit, e.g. [1,2,3] against
                    // [1,5,3] stops at index 1; when all elements are equal the previous pending
                    // value is left as it was.
                    for (int i = 0; i < newValue.Length; i++)
                    {
                        if (newValue.GetValue(i) == null || !newValue.GetValue(i).Equals(actualValue.GetValue(i)))
                        {
                            m_userInterfaceValue = value;
                            break;
                        }
                    }
                }
                else
                {
                    if (m_userInterfaceValue != null)
                    {
                        // An edit back to the committed value clears the pending state; Value must
                        // be non-null here because Equals is called on it.
                        m_userInterfaceValue = Value.Equals(value) ? null : value;
                    }
                    else if (!Value.Equals(value))
                    {
                        m_userInterfaceValue = value;
                    }
                }

                // A member of a tree-node struct pushes its value into the parent's pending object
                // and reassigns it, so the parent's setter runs and propagates the change further
                // up.
                if (Parent != null && Parent.IsStructOrClass && Parent.DisplayAsTreeNode)
                {

                    object parentValue = Parent.UserInterfaceValue;
                    // Falls back to the committed value when this edit was cleared, so the parent
                    // object still receives this member's current value.
                    object value2 = m_userInterfaceValue ?? m_value;
                    SetInstanceValue(parentValue, value2);
                    Parent.UserInterfaceValue = parentValue;
                }
            }
        }

        public bool IsValueUpToDate
        {
            get { return m_userInterfaceValue == null; }
        }

        public object UserInterfaceExpanded
        {
            get
            {
                // Arrays return the stored expansion array that their items index into; other
                // variables report their own IsExpanded.
                if (IsArray)
                {
                    return m_userInterfaceExpanded;
                }
                return IsExpanded;
            }
            set { m_userInterfaceExpanded = value; }
        }

        public Type Type
        {
            get
            {
                if (m_memberInfo != null)
                {
                    // Member-backed variables use the member's declared type even when m_classType
                    // holds the parent's type.
                    return m_memberInfo.GetFieldOrPropertyType();
                }
                return m_classType;
            }
        }

        public string Path
        {
            get;
            private set;
        }

        public bool IsConfigScope
        {
            // Config scope settings are recognised by path suffix and get an enum-style panel in
            // GetControl.
            get { return Path.EndsWith(".ConfigScope"); }
        }

        /// <summary>
        /// Needed because of the pattern pass prop.
        /// </summary>
        public Variable(AssemblySetting pAssemblySetting, MemberInfo memberInfo, Type pType, SettingsAttribute pSettingsAttribute)
        {
            m_memberInfo = memberInfo;
            m_settingsAttribute = pSettingsAttribute;
            // A top-level variable has no parent; its path comes from the attribute, so the
            // attribute must not be null here.
            Init(null, pSettingsAttribute.Path, pAssemblySetting, pType);
        }

        /// <summary>
        /// Constructor for a struct or class variable.
        /// </summary>
        public Variable(Variable pParent, MemberInfo memberInfo, SettingsAttribute pSettingsAttribute, object pParentValue)
        {
            m_memberInfo = memberInfo;
            Parent = pParent;
            m_settingsAttribute = pSettingsAttribute;

            // Parent must be set before this call because the path, type, default and value are
            // all derived from it.
            NewStructVariable(pParentValue);
        }

        /// <summary>
        /// Constructor for an array item.
        /// </summary>
        public Variable(Variable pParent, int pIndex, object pValue)
        {
            Parent = pParent;
            m_classType = pParent.Type.GetElementType();
            AssemblySetting = pParent.AssemblySetting;
            // Items append their index to the parent path, e.g. "Root.Items" with index 2 gives
            // "Root.Items[2]".
            Path = string.Format("{0}[{1}]", pParent.Path, pIndex);
            // Takes the matching element of the parent's default array when it is long enough;
            // otherwise the item has no default yet.
            m_defaultValue = (pParent.DefaultValue != null && pIndex < ((Array)pParent.DefaultValue).Length) ? ((Array)pParent.DefaultValue).GetValue(pIndex) : null;

            // Element 0 of the parent's expansion array is skipped and item i reads element i+1,
            // so with a length-4 array items 0 to 2 get entries 1 to 3.
            if (Parent.UserInterfaceExpanded != null && pIndex < ((Array)Parent.UserInterfaceExpanded).Length - 1)
            {
                if (IsArray) // an array item
                {
                    m_userInterfaceExpanded = ((Array)Parent.UserInterfaceExpanded).GetValue(pIndex + 1);
                }
                else if (IsStructOrClass)
                {
                    object expandedValue = ((Array)Parent.UserInterfaceExpanded).GetValue(pIndex + 1);
                    m_isExpanded = expandedValue != null && (bool)expandedValue;
                }
            }

            // Parent is already set, so this stores into m_value; a null pValue is ignored by the
            // setter and is replaced below for strings and classes.
            Value = pValue;
            if (Type.ToString() == "System.String")
            {
                if (m_defaultValue == null)
                {
                    m_defaultValue = string.Empty;
                }
                if (Value == null)
                {
                    Value = string.Empty;
                }
            }
            else if (Type.IsClass)
            {
                if (m_defaultValue == null)
                {
                    m_defaultValue = Activator.CreateInstance(Type);
                }

                if (Value == null)
                {
                    Value = Activator.CreateInstance(Type);
                }
            }
        }

        /// <summary>
        /// Constructor for a stand alone value.
        /// </summary>
        /// <param name="instanceObject">Concrete instance object containing the actual value.</param>
        /// <param name="defaultValue">Default values used if the value needs to be reset to default.</param>
        public Variable(string settingPath, object instanceObject, object defaultValue)
        {           
            // Has no member info or parent, so Value reads and writes m_value directly.
            Path = settingPath;
            // ensures that tree node display is used for struct and classes
            m_settingsAttribute = new SettingsAttribute(settingPath) { DisplayAsTreeNode = true };

            m_value = instanceObject;
            m_defaultValue = defaultValue;
            m_classType = instanceObject.GetType();

            // Both arguments must be non-null, since GetType is called on each, and of exactly the
            // same runtime type.
            if (defaultValue.GetType() != m_classType)
            {
                throw new Exception("instanceObject and defaultValue should have the same type.");
            }
        }

        private void NewStructVariable(object pParentValue)
        {
            m_classType = Parent.Type;
            AssemblySetting = Parent.AssemblySetting;
            if (m_settingsAttribute != null)
            {
                // Child paths join the parent path and the attribute path, or the member name when
                // built without an attribute, e.g. "Root.Options" and "Mode" give
                // "Root.Options.Mode".
                Path = string.Format("{0}.{1}", Parent.Path, m_settingsAttribute.Path);
            }
            else if (m_memberInfo != null)
            {
                Path = string.Format("{0}.{1}", Parent.Path, m_memberInfo.Name);
            }

            // A missing parent default or value is replaced by a fresh parent instance, so the
            // member starts from that type's initial field values.
            object defaultValue = Parent.DefaultValue ?? Activator.CreateInstance(Parent.Type);
            object value = pParentValue ?? Activator.CreateInstance(Parent.Type);

            m_defaultValue = GetInstanceValue(defaultValue);
            m_value = GetInstanceValue(value);

            if (Type.ToString() == "System.String")
            {
                if (m_defaultValue == null)
                {
                    m_defaultValue = string.Empty;
                }
                if (Value == null)
                {
                    Value = string.Empty;
                }
            }
        }

        /// <summary>
        /// Type, parent and path are set before anything else because IsStructOrClass and Value
        /// both depend on them.
        /// </summary>
        private void Init(Variable pParent, string pPath, AssemblySetting pAssemblySetting, Type pType)
        {
            m_classType = pType;
            Parent = pParent;
            AssemblySetting = pAssemblySetting;
            Path = pPath;
            // Only simple and array values take the current value as their default; struct and
            // class roots keep a null default until CloneDefaultStruct creates one.
            if (!IsStructOrClass)
            {
                m_defaultValue = Value;
            }

            if (Type.ToString() == "System.String")
            {
                if (m_defaultValue == null)
                {
                    m_defaultValue = string.Empty;
                }
                if (Value == null)
                {
                    Value = string.Empty;
                }
            }
        }

        /// <summary>
        /// A type carrying a SettingsAttribute itself exposes all its public members; otherwise
        /// only members tagged with the attribute are listed.
        /// </summary>
        public VariableList<Variable> StructVariables(object pObject)
        {
            foreach (object a in Type.GetCustomAttributes(true))
            {
                if (a is SettingsAttribute)
                {
                    return AllStructVariables(pObject);
                }
            }
            return TaggedStructVariables(pObject);
        }

        public VariableList<Variable> TaggedStructVariables(object pObject)
        {
            VariableList<Variable> structVariables = new VariableList<Variable>();
            // Includes non-public fields; each SettingsAttribute on a member that IsSupported
            // accepts adds its own entry, all sharing pObject as the parent value.
            foreach (var fieldInfo in Type.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
            {
                foreach (var attribute in Attribute.GetCustomAttributes(fieldInfo))
                {
                    SettingsAttribute settingsAttr = attribute as SettingsAttribute;
                    if (settingsAttr != null && settingsAttr.IsSupported(fieldInfo, true))
                    {
                        structVariables.Add(new Variable(this, fieldInfo, settingsAttr, pObject));
                    }
                }
            }

            foreach (var propertyInfo in Type.GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance))
            {
                foreach (var attribute in Attribute.GetCustomAttributes(propertyInfo))
                {
                    SettingsAttribute settingsAttr = attribute as SettingsAttribute;
                    if (settingsAttr != null && settingsAttr.IsSupported(propertyInfo, true))
                    {
                        structVariables.Add(new Variable(this, propertyInfo, settingsAttr, pObject));
                    }
                }
            }

            return structVariables;
        }

        public VariableList<Variable> AllStructVariables(object pObject)
        {
            VariableList<Variable> structVariables = new VariableList<Variable>();

            // No attributes are passed, so these children get their path from the member name and
            // report false for ReadOnly, Invisible and DisplayAsTreeNode.
            foreach (FieldInfo fieldInfo in Type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                structVariables.Add(new Variable(this, fieldInfo, null, pObject));
            }
            foreach (PropertyInfo propertyInfo in Type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                // Only properties that can be both read and written are listed, since a child
                // reads its value and writes edits back.
                if (propertyInfo.CanRead && propertyInfo.CanWrite)
                {
                    structVariables.Add(new Variable(this, propertyInfo, null, pObject));
                }
            }
            return structVariables;
        }

        public VariableList<Variable> ArrayVariables(Array pArray)
        {
            // A null array yields an empty list, so an unallocated array shows no items.
            if (pArray == null)
            {
                return new VariableList<Variable>();
            }
            VariableList<Variable> arrayVariables = new VariableList<Variable>();

            // One item per element, each built with its index and current element value.
            for (int i = arrayVariables.Count; i < pArray.Length; i++)
            {
                arrayVariables.Add(new Variable(this, i, pArray.GetValue(i)));
            }
            return arrayVariables;
        }

        public object ConvertValue(string pValue)
        {
            // Arrays parse text into their element type, so the result is one element, not a whole
            // array.
            return SettingValuesApplicator.ConvertToValue(IsArray ? Type.GetElementType() : Type, pValue);
        }

        public object CloneDefaultStruct()
        {
            if (m_defaultValue == null)
            {
                // With no default, a new instance becomes the default and is returned as the same
                // instance, not a copy.
                return (m_defaultValue = Activator.CreateInstance(Type));
            }
            // Calls the protected MemberwiseClone through reflection, giving a shallow copy whose
            // reference-type fields are still shared with the default.
            return Type.InvokeMember("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod, null, m_defaultValue, null);
        }

        public Array CloneDefaultArray(int pSize)
        {
            // Copies the first min(default length, pSize) defaults; e.g. a 3-element default and
            // pSize 5 leave the last two elements at the element type's default.
            Array arrayInstance = Array.CreateInstance(Type.GetElementType(), pSize);
            if (m_defaultValue is Array)
            {
                Array array = m_defaultValue as Array;
                for (int i = 0; i < Math.Min(array.Length, pSize); i++)
                {
                    arrayInstance.SetValue(array.GetValue(i), i);
                }
            }
            return arrayInstance;
        }

        public object GetInstanceValue(object pTarget)
        {
            // Needs member info, so only variables built from a field or property can read from or
            // write to a target object.
            return m_memberInfo.GetValue(pTarget);
        }

        public void SetInstanceValue(object pStructTarget, object pValue)
        {
            m_memberInfo.SetValue(pStructTarget, pValue);
        }

        public void UpdateValue()
        {
            if (m_userInterfaceValue != null)
            {
                // Commits a pending edit through the Value setter, then clears the pending state
                // whether or not there was one.
                Value = m_userInterfaceValue;
            }
            m_userInterfaceValue = null;
        }

        public void UpdateToDefaultValue()
        {
            // A null default is ignored by the Value setter, yet the pending edit is still
            // discarded.
            Value = m_defaultValue;
            m_userInterfaceValue = null;
        }

        public void UpdateShowAllSettings(bool showAllSettings)
        {
            m_showAllSettings = showAllSettings;
        }

        /// <summary>
        /// Returns the new state after flipping it.
        /// </summary>
        public bool ToggleIsExpanded()
        {
            return m_isExpanded = !m_isExpanded;
        }

        public void AssertAbsenceOfIllegalObfuscatedSetting(bool isAssemblyObfuscated)
        {
            // Checks the setting's type recursively, then throws when the member is a property,
            // the flag is false and the exclude marker is missing; needs a settings attribute for
            // the path.
            AssertAbsenceOfIllegalObfuscatedSetting(Type, m_settingsAttribute.Path, isAssemblyObfuscated);

            // Non-field properties must be excluded from Obfuscation independently of the type they contain. Hence the double check both on isAssemblyObfuscated and the type of the setting.
            if ((m_memberInfo as PropertyInfo) != null && !isAssemblyObfuscated && !m_memberInfo.HasObfuscationExclude())
            {
                ThrowBecausePropertyShouldBeObfuscationExcluded(m_settingsAttribute.Path);
            }
        }

        private static void AssertAbsenceOfIllegalObfuscatedSetting(Type type, string path, bool isAssemblyObfuscated)
        {
            if (type.IsArray)
            {
                // Arrays are checked through their element type.
                type = type.GetElementType();
                if (type == null)
                {
                    throw new Exception("Should not happen: array with no element type.");
                }
            }

            if (type.IsEnum)
            {
                // Enums need the exclude marker when the flag is false; otherwise at least one
                // member name must be five or more characters long, so an enum with no names also
                // throws.
                if (!isAssemblyObfuscated && !type.HasObfuscationExclude())
                {
                    throw new Exception("Enum " + type.Name +
                                        " used as setting (for setting " + path +
                                        " ) will be destroyed by obfuscation." + "\n" + "Please add" +
                                        "\n" + "[Obfuscation(Exclude = true)]" + "\n" +
                                        "over the declaration of the enum.");
                }
                else
                {
                    int maxNameLength = 0;
                    foreach (string name in Enum.GetNames(type))
                    {
                        maxNameLength = Math.Max(maxNameLength, name.Length);
                    }
                    if (maxNameLength < 5)
                    {
                        throw new Exception("Enum " + type.Name + " only contains small names, has it been obfuscated?" +
                                            "\n" + "(for setting " + path + " )" + "\n" +
                          "Please add" + "\n" + "[Obfuscation(Exclude = true)]" + "\n" + "over the declaration of the enum.");
                    }
                }
            }
            else if (ReflectionUtilities.IsAStruct(type) || ReflectionUtilities.IsAClass(type))
            {
                // Recurses into each member that carries a setting attribute, extending the path
                // with '+', e.g. "Root.Opt" and "Mode" give "Root.Opt+Mode".
                foreach (var fieldInfo in type.GetMemberInfos(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (HasSettingAttribute(fieldInfo))
                    {
                        string pathPlus = path + "+" + fieldInfo.Name;
                        AssertAbsenceOfIllegalObfuscatedSetting(fieldInfo.GetFieldOrPropertyType(), pathPlus, isAssemblyObfuscated);

                        // Non-field properties must be excluded from Obfuscation independently of the type they contain. Hence the double check both on isAssemblyObfuscated and the type of the setting.
                        if (!isAssemblyObfuscated && fieldInfo as PropertyInfo != null && !fieldInfo.HasObfuscationExclude())
                        {
                            ThrowBecausePropertyShouldBeObfuscationExcluded(pathPlus);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The name of a setting type as the form shows it.
        /// </summary>
        public static string TypeName(Type type)
        {
            return type.Name;
        }

        /// <summary>
        /// The control that edits this variable on the settings form: an array, a check box, a
        /// list of enum members (or of config scopes), a group of struct members, or a text box.
        /// </summary>
        public Control GetControl(SettingsForm settingsForm)
        {
            // Order matters: arrays first, flags enums before plain enums since both are enums,
            // and time types fall through to the text panel even though they are structs.
            if (IsArray)
            {
                return new ArrayPanel(settingsForm, this);
            }
            if (Type == typeof(bool))
            {
                return new BoolPanel(settingsForm, this);
            }
            if (Type.IsEnum && Type.IsDefined(typeof(FlagsAttribute), false))
            {
                return new FlagsEnumPanel(settingsForm, this);
            }
            if (Type.IsEnum || IsConfigScope)
            {
                return new EnumPanel(settingsForm, this);
            }
            if (IsStructOrClass && !ReflectionUtilities.IsTime(Type))
            {
                return new StructPanel(settingsForm, this);
            }
            return new ValuePanel(settingsForm, this);
        }

        public Label CreateTypeLabel()
        {
            return CreateLabel(TypeName(Type));
        }

        public Label CreateNameLabel()
        {
            return CreateLabel(LabelName);
        }

        public Label CreateArrayElementNameLabel()
        {
            return CreateLabel(LabelName);
        }

        private Label CreateLabel(string text)
        {
            // Labels of invisible settings are created hidden, so the form keeps one label per
            // variable either way.
            return new Label { Text = text, AutoSize = true, Dock = DockStyle.Top, Visible = !Invisible };
        }

        private static bool HasSettingAttribute(MemberInfo fieldInfo)
        {
            return fieldInfo.GetSettingAttribute() != null;
        }

        private static void ThrowBecausePropertyShouldBeObfuscationExcluded(string path)
        {
            throw new Exception("Setting " + path + " is a property and [Obfuscation(Exclude = true)] is not added to it. It will be destroyed by Obfuscation.");
        }
    }

    /// <summary>
    /// List of variables that can also be queried by setting path.
    /// </summary>
    public class VariableList<T> : List<T> where T : Variable
    {
        /// <summary>
        /// Returns a variable knowing its path.
        /// </summary>
        /// <param name="pPath">Path of the variable to find.</param>
        /// <returns>A Variable or null.</returns>
        public Variable this[string pPath]
        {
            get
            {
                // Linear scan returning the first variable whose path matches exactly, or null.
                foreach (T variable in this)
                {
                    if (variable.Path == pPath)
                    {
                        return variable;
                    }
                }
                return null;
            }
        }

        public bool Contains(string pPath)
        {
            // Same exact, case-sensitive path match as the indexer, returning only whether one
            // exists.
            foreach (T variable in this)
            {
                if (variable.Path == pPath)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
