/*
 * Reads and writes settings as a configuration/appSettings XML file of add elements, each with key
 * and value attributes. SaveIfNecessary loads the file, lets NameValueCollectionComparator compare
 * and log the differences, and rewrites only when it reports true.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Xml;
using QualaZo.Common.Utilities.Files;

namespace QualaZo.Common.Settings
{
    public static class XmlSettingSerializer
    {
        private const string RootName = "configuration";
        private const string AppSettingsName = "appSettings";
        private const string AddName = "add";
        private const string KeyName = "key";
        private const string ValueName = "value";

        public static void SaveIfNecessary(string path, NameValueCollection values, bool forceSavingOfEmptyFile, SettingsModificationLog settingsModificationLog)
        {
            var savedValues = Load(path);
            if (NameValueCollectionComparator.CompareAndLog(path, savedValues, values, settingsModificationLog))
            {
                Save(path, values, forceSavingOfEmptyFile);
            }
        }

        public static void Save(string path, NameValueCollection values, bool forceSavingOfEmptyFile)
        {
            // The old file is deleted first, so with no entries and no forced save the path ends
            // up with no file at all.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            XmlDocument document = new XmlDocument();
            XmlElement rootNode = document.CreateElement(RootName);
            XmlElement appNode = document.CreateElement(AppSettingsName);

            document.AppendChild(rootNode);
            rootNode.AppendChild(appNode);

            // Ordering the keys makes the file way more readable.
            var keys = values.AllKeys;
            Array.Sort(keys);

            foreach (var key in keys)
            {
                // A key added several times to the collection comes back as its values joined by
                // commas.
                var value = values[key];
                XmlNode addNode = document.CreateElement(AddName);

                XmlAttribute keyAttribute = document.CreateAttribute(KeyName);
                keyAttribute.Value = key;
                if (addNode.Attributes != null)
                {
                    addNode.Attributes.Append(keyAttribute);
                }

                XmlAttribute valueAttribute = document.CreateAttribute(ValueName);
                valueAttribute.Value = value;
                if (addNode.Attributes != null)
                {
                    addNode.Attributes.Append(valueAttribute);
                }

                appNode.AppendChild(addNode);
            }

            if (appNode.ChildNodes.Count > 0 || forceSavingOfEmptyFile)
            {
                document.SaveAndFlush(path);
            }
        }

        public static NameValueCollection Load(string path)
        {
            NameValueCollection appSettings = new NameValueCollection();
            XmlDocument document = new XmlDocument();
            // No resolver is set, so external resources referenced by the file are not fetched.
            document.XmlResolver = null;

            if (!File.Exists(path))
            {
                // Empty settings.
                return appSettings;
            }

            document.Load(path);
            // Takes the first appSettings element anywhere in the document, not only under the
            // root.
            var settingsNode = (XmlElement)document.SelectSingleNode("//" + AppSettingsName);
            if (settingsNode == null)
            {
                // Empty settings.
                return appSettings;
            }

            foreach (XmlNode node in settingsNode.ChildNodes)
            {
                // Non-element children such as comments have no attributes and are skipped; an add
                // element missing key or value throws, and a repeated key is merged by
                // NameValueCollection.Add.
                if (node.Attributes != null)
                {
                    appSettings.Add(node.Attributes[KeyName].Value, node.Attributes[ValueName].Value);
                }
            }

            return appSettings;
        }
    }
}
