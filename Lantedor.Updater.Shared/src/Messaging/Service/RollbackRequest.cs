using System;
using System.Xml;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Messaging.Serialization;

namespace Lantedor.Updater.Shared.Messaging.Service
{
    /// <summary>
    /// Request to roll back an update
    /// </summary>
    [Serializable]
    [MessageType(Id = 8195)]
    public sealed class RollbackRequest : MobileSharpRequest
    {
        #region Properties

        /// <summary>
        /// Gets or sets the context describing what to roll back
        /// </summary>
        public TargetContext TargetContext { get; set; }

        #endregion

        #region MobileSharpMessage

        /// <summary>
        /// Loads the object from an xml stream
        /// </summary>
        /// <param name="xmlReader">Source xml stream</param>
        public override void ReadXml(XmlReader xmlReader)
        {
            base.ReadXml(xmlReader);

            xmlReader.Read();
            xmlReader.MoveToContent();
            TargetContext = XmlMessageSerializers.ReadXmlTargetContext(xmlReader);
        }

        /// <summary>
        /// Writes the object to an xml stream
        /// </summary>
        /// <param name="xmlWriter">Destination xml stream</param>
        public override void WriteXml(XmlWriter xmlWriter)
        {
            base.WriteXml(xmlWriter);

            XmlMessageSerializers.WriteXmlTargetContext(xmlWriter, TargetContext);
        }

        #endregion
    }
}
