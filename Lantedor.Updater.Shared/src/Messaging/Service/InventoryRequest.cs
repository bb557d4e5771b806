using System;
using System.Xml;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging.Serialization;

namespace Lantedor.Updater.Shared.Messaging.Service
{
    /// <summary>
    /// Request the list of files that need to be updated in a directory
    /// </summary>
    [Serializable]
    [MessageType(Id = 8197)]
    public class InventoryRequest : MobileSharpRequest
    {
        #region Properties

        /// <summary>
        /// Gets the application type
        /// </summary>
        public ApplicationType ApplicationType
        {
            get { return Manifest.Metadata.ApplicationType; }
        }

        /// <summary>
        /// Gets or sets the manifest
        /// </summary>
        public Manifest Manifest { get; set; }

        #endregion

        #region MobileSharpRequest

        /// <summary>
        /// Loads the object from an xml stream
        /// </summary>
        /// <param name="xmlReader">Source xml stream</param>
        public override void ReadXml(XmlReader xmlReader)
        {
            base.ReadXml(xmlReader);

            xmlReader.Read();
            Manifest = XmlMessageSerializers.ReadXmlManifest(xmlReader);
        }

        /// <summary>
        /// Writes the object to an xml stream
        /// </summary>
        /// <param name="xmlWriter">Destination xml stream</param>
        public override void WriteXml(XmlWriter xmlWriter)
        {
            base.WriteXml(xmlWriter);

            XmlMessageSerializers.WriteXmlManifest(xmlWriter, Manifest);
        }

        #endregion
    }
}
