/*
 * One .gconfig file: an XML document whose root element holds one element per section. The file
 * is looked up in the override folder named by ConfigurationPath.gconfig (unless forced to the
 * root folder), then in the configuration folder; a missing file reads as an empty document and
 * is created on the first write. A section element is parsed into its [ConfigurationClass] type;
 * a missing section reads as its default values.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Lantedor.Configuration.Core
{
    public class Configuration
    {
        private const string RootElementName = "configuration";

        private readonly object m_lock = new object();
        private readonly ConfigurationManager m_manager;
        private XDocument m_document;

        public event EventHandler Changed;

        public string Name { get; private set; }

        public Configuration(string name, ConfigurationManager manager)
        {
            Name = name;
            m_manager = manager;
        }

        /// <summary>
        /// Gets the path of the configuration file, or null when no such file exists.
        /// </summary>
        public static string GetFilePath(string configurationName, ConfigurationManager manager)
        {
            var fileName = configurationName + ConfigurationManager.ConfigurationExtension;
            if (manager.ConfigurationFolderOverride != null && !manager.ForceRootConfigurations.Contains(configurationName))
            {
                var overridePath = Path.Combine(manager.ConfigurationFolderOverride, fileName);
                if (File.Exists(overridePath))
                {
                    return overridePath;
                }
            }

            var path = Path.Combine(manager.ConfigurationFolder, fileName);
            return File.Exists(path) ? path : null;
        }

        public bool HasSection(string sectionName)
        {
            lock (m_lock)
            {
                return FindSection(sectionName) != null;
            }
        }

        public TSection GetSection<TSection>(string sectionName)
        {
            XElement element;
            lock (m_lock)
            {
                element = FindSection(sectionName);
                element = element != null ? new XElement(element) : new XElement(sectionName);
            }

            return ConfigurationElement.ParseElement<TSection>(element);
        }

        public void SetSection<TSection>(TSection sectionData)
        {
            SetSection(ConfigurationClassAttribute.GetDefaultName(typeof(TSection)), sectionData);
        }

        public void SetSection<TSection>(string sectionName, TSection sectionData)
        {
            lock (m_lock)
            {
                var document = GetDocument();
                var element = FindSection(sectionName);
                if (element == null)
                {
                    element = new XElement(sectionName);
                    document.Root.Add(element);
                }

                ConfigurationElement.UpdateElement(element, sectionData.GetType(), sectionData);

                var path = GetFilePath(Name, m_manager)
                    ?? Path.Combine(m_manager.ConfigurationFolderOverride ?? m_manager.ConfigurationFolder, Name + ConfigurationManager.ConfigurationExtension);
                document.Save(path);
            }
        }

        /// <summary>
        /// Called when the file changed on disk: the next read loads it again.
        /// </summary>
        internal void OnConfigurationChanged()
        {
            lock (m_lock)
            {
                m_document = null;
            }

            Changed.RaiseWithExceptionHandling(this, EventArgs.Empty);
        }

        private XElement FindSection(string sectionName)
        {
            return GetDocument().Root.Element(sectionName, ignoreCase: true);
        }

        private XDocument GetDocument()
        {
            if (m_document == null)
            {
                var path = GetFilePath(Name, m_manager);
                m_document = path != null ? XDocument.Load(path) : new XDocument(new XElement(RootElementName));
            }

            return m_document;
        }
    }
}
