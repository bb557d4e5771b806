/*
 * Keeps a device's existing settings across an upgrade. Five appSettings values are copied from
 * the installed copy of a configuration file into the copy shipped beside the deployer. Both paths
 * join the same relative path: one to InstallationPath from the shared state, the other to the
 * deployer's ApplicationBase. The merged document is saved over the shipped copy, and a missing
 * file on either side counts as success with nothing changed.
 */
using System;
using System.IO;
using System.Xml;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

namespace Lantedor.Deployer.Instructions
{
    internal sealed class UpgradeAppSettingsConfigurationFile : Instruction
    {
        private readonly string m_relativeFilePath;

        public override string ActionText
        {
            get
            {
                return string.Format("Upgrading configuration file {0}", m_relativeFilePath);
            }
        }

        public override InstructionType Type
        {
            get { return InstructionType.UpgradeConfigurationFile; }
        }

        public UpgradeAppSettingsConfigurationFile(string relativeFilePath)
        {
            m_relativeFilePath = relativeFilePath;
        }

        public override bool Execute(ContextState state)
        {
            try
            {
                var currentDeployerLocation = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                // For example, an InstallationPath of C:\App with relative path App.config gives
                // C:\App\App.config, and the shipped copy is App.config under the deployer's
                // folder.
                var currentConfigurationFile = Path.Combine((string)state[KnownState.InstallationPath], m_relativeFilePath);
                var newConfigurationFile = Path.Combine(currentDeployerLocation, m_relativeFilePath);
                
                if (!File.Exists(currentConfigurationFile) || !File.Exists(newConfigurationFile))
                {
                    return true;
                }

                var currentXml = new XmlDocument();
                // With no resolver, loading does not fetch any external DTD or entity the file
                // refers to.
                currentXml.XmlResolver = null;
                currentXml.Load(currentConfigurationFile);
                var newXml = new XmlDocument();
                newXml.XmlResolver = null;
                newXml.Load(newConfigurationFile);
                UpgradeNodes(currentXml, newXml);

                // Only the shipped copy is rewritten; the installed file is left as it was.
                newXml.Save(newConfigurationFile);
                return true;
            }
            catch (Exception ex)
            {
                ExceptionThrown = ex;
            }

            return false;
        }

        /// <summary>
        /// The XPath selects one value attribute. It is copied only when the attribute exists in
        /// both documents, so a key missing on either side keeps the new file's value, and a
        /// duplicated key uses its first match.
        /// </summary>
        private static void CopyAttribute(string attribute, XmlNode currentConfiguration, XmlNode newConfiguration)
        {
            var newNode = newConfiguration.SelectSingleNode(attribute);
            if (newNode == null)
            {
                return;
            }

            var currentNode = currentConfiguration.SelectSingleNode(attribute);
            if (currentNode == null)
            {
                return;
            }

            newNode.Value = currentNode.Value;
        }

        /// <summary>
        /// Only these five keys carry over; every other setting takes its value from the new file.
        /// </summary>
        private static void UpgradeNodes(XmlNode currentConfiguration, XmlNode newConfiguration)
        {
            // General configurations
            CopyAttribute("/configuration/appSettings/add[@key='ExitApplicationTimeout']/@value", currentConfiguration, newConfiguration);
            CopyAttribute("/configuration/appSettings/add[@key='GreetingsTimeout']/@value", currentConfiguration, newConfiguration);
            CopyAttribute("/configuration/appSettings/add[@key='SanityTimeout']/@value", currentConfiguration, newConfiguration);
            CopyAttribute("/configuration/appSettings/add[@key='PairingPort']/@value", currentConfiguration, newConfiguration);
            CopyAttribute("/configuration/appSettings/add[@key='PatrollerPort']/@value", currentConfiguration, newConfiguration);
        }
    }
}
