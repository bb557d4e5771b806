using System;
using System.Xml;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Messaging.Serialization;

namespace Lantedor.Updater.Shared.Messaging.Service
{
    /// <summary>
    /// Request to synchronize the directory
    /// </summary>
    [Serializable]
    [MessageType(Id = 8200)]
    public class SynchronizationRequest : MobileSharpRequest
    {
        #region Properties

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
