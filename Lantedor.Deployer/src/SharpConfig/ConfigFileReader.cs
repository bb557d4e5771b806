namespace Lantedor.Deployer.SharpConfig
{
    using System.Xml;

    /// <summary>
    /// Reads values in the specified configuration file.
    /// </summary>
    internal class ConfigFileReader
    {
        private readonly XmlDocument m_document;

        ///<summary>
        /// ConfigFileReader Constructor
        ///</summary>
        public ConfigFileReader(string path)
        {
            m_document = new XmlDocument();
            m_document.Load(path);
        }

        /// <summary>
        /// Gets the password path configured in the config file.
        /// </summary>
        /// <returns>The password path configured in the config file</returns>
        public string GetPasswordPath()
        {
            var path = "";
            var node = m_document.SelectSingleNode("/appSettings/add[@key='PasswordPath']");
            if (node == null) { return path; }
            if (node.Attributes != null)
            {
                path = node.Attributes["value"].Value;
            }
            return path;
        }
    }
}
