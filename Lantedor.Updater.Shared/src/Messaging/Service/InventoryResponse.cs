using System;
using System.Xml;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Messaging.Serialization;

namespace Lantedor.Updater.Shared.Messaging.Service
{
    /// <summary>
    /// Response to an inventory
    /// </summary>
    [Serializable]
    [MessageType(Id = 8198)]
    public class InventoryResponse : MobileSharpResponse
    {
        #region Properties

        /// <summary>
        /// Gets or sets the files that are outdated
        /// </summary>
        public OutdatedFiles Files { get; set; }

        #endregion

        #region MobileSharpResponse

        /// <summary>
        /// Loads the object from an xml stream
        /// </summary>
        /// <param name="xmlReader">Source xml stream</param>
        public override void ReadXml(XmlReader xmlReader)
        {
            base.ReadXml(xmlReader);

            xmlReader.Read();
            Files = XmlMessageSerializers.ReadOutdatedFiles(xmlReader);
        }

        /// <summary>
        /// Writes the object to an xml stream
        /// </summary>
        /// <param name="xmlWriter">Destination xml stream</param>
        public override void WriteXml(XmlWriter xmlWriter)
        {
            base.WriteXml(xmlWriter);

            XmlMessageSerializers.WriteXmlOutdatedFiles(xmlWriter, Files);
        }

        #endregion
    }
}
