using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;

namespace QualaZo.Common.Settings
{
    /// <summary>Represents a instance object (class instance) setting. The instance object
    /// defines the structure inside the setting tree, meaning that the public properties of the instance object 
    /// will be recursively registered in the setting tree.</summary>
    public class InstanceSetting : SettingGroup
    {
        /// <summary>The setting path (+name) inside the XML</summary>
        private readonly string m_settingPathInXml;

        /// <summary>The setting path (+name) inside the GUI (probably different from the XML path)</summary>
        private readonly string m_settingPathInGui;

        /// <summary>Path to the XML file</summary>
        private readonly string m_xmlFilePath;

        /// <summary>The instance object</summary>
        private readonly object m_instanceObject;

        /// <summary>The default value</summary>
        private readonly object m_defaultValue;

        public override VariableList<Variable> VariablesForGui
        {
            [SuppressMessage("Microsoft.Delegates", "CA1804:RemoveUnusedLocals")]
            get { return new VariableList<Variable>() { GetVariableWithSettingPathForGui() }; }
        }

        public override VariableList<Variable> VariablesForXml
        {
            [SuppressMessage("Microsoft.Delegates", "CA1804:RemoveUnusedLocals")]
            get { return new VariableList<Variable>() { GetVariableWithSettingPathForXml() }; }
        }

        /// <summary>Whether or not the setting references this instance object</summary>
        public bool DoesReferenceInstanceObject(object instanceObject)
        {
            return instanceObject == m_instanceObject;
        }

        public InstanceSetting(string settingPathInXml, string settingPathInGui, string xmlFilePath, object instanceObject, object defaultValue)
        {
            if (!ReflectionUtilities.IsAClass(instanceObject.GetType()))
            {
                throw new System.Exception("Instance settings should be classes otherwise it would not be possible to apply the setting changes to the original object.");
            }

            NameValueCollection fieldValues = XmlSettingSerializer.Load(xmlFilePath);
            SettingValuesApplicator.SetValues(instanceObject, settingPathInXml, fieldValues);

            this.m_settingPathInXml = settingPathInXml;
            this.m_settingPathInGui = settingPathInGui;
            this.m_xmlFilePath = xmlFilePath;
            this.m_instanceObject = instanceObject;
            this.m_defaultValue = defaultValue;

            AssertAbsenceOfIllegalObfuscatedSetting(instanceObject.GetType().Assembly);
        }

        public override void SaveScopeIndependentFile(SettingsModificationLog settingsModificationLog, string path = null)
        {
            if (path != null)
            {
                SaveCopy(m_settingPathInXml, path, m_instanceObject, m_defaultValue, settingsModificationLog);
            }
            else
            {
                Save(m_settingPathInXml, m_xmlFilePath, m_instanceObject, m_defaultValue, settingsModificationLog);
            }
        }

        public static void Save(string settingPathInXml, string xmlFilePath, object instanceObject, object defaultValue, SettingsModificationLog settingsModificationLog)
        {
            NameValueCollection settingValues = SettingValuesComparator.Compare(instanceObject, defaultValue, settingPathInXml);

            XmlSettingSerializer.SaveIfNecessary(xmlFilePath, settingValues, true, settingsModificationLog);
        }

        public static void SaveCopy(string settingPathInXml, string path, object instanceObject, object defaultValue, SettingsModificationLog settingsModificationLog)
        {
            NameValueCollection settingValues = SettingValuesComparator.Compare(instanceObject, defaultValue, settingPathInXml);

            XmlSettingSerializer.Save(path, settingValues, /* deleteFileIfIdentical = */ true);
        }
        
        private Variable GetVariableWithSettingPathForGui()
        {
            // We want to display the instance setting at the path 'm_settingPathInGui'
            return new Variable(m_settingPathInGui, m_instanceObject, m_defaultValue);
        }

        private Variable GetVariableWithSettingPathForXml()
        {
            // The instance object will save it's property values under the setting path that we want to save in the XML, therefore we should use 'm_settingPathInXml'
            return new Variable(m_settingPathInXml, m_instanceObject, m_defaultValue);
        }
    }
}
