/*
 * Carries the same five appSettings values as UpgradeAppSettingsConfigurationFile from currentFile
 * into newFile's layout. The result is written back to currentFile, so that path ends up with the
 * new file's structure and the old values for those keys, while newFile on disk is unchanged.
 * Exceptions from loading or saving propagate to the caller.
 */
using System.Xml;

namespace Lantedor.Deployer.Runtime
{
    public static class AppSettingsMerger
    {
        public static void Merge(string currentFile, string newFile)
        {
            var currentXml = new XmlDocument();
            currentXml.XmlResolver = null;
            // With no resolver, loading does not fetch any external DTD or entity the file refers
            // to.
            currentXml.Load(currentFile);
            var newXml = new XmlDocument();
            newXml.XmlResolver = null;
            newXml.Load(newFile);
            UpgradeNodes(currentXml, newXml);

            newXml.Save(currentFile);
        }

        /// <summary>
        /// The value is copied only when the attribute exists in both documents; otherwise the new
        /// file's value stays.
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
        /// Only these five keys are preserved; every other setting comes from newFile.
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
