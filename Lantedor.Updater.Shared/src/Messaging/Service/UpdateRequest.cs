using System;
using System.Xml;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Messaging.Serialization;

namespace Lantedor.Updater.Shared.Messaging.Service
{
    /// <summary>
    /// Request to update a host from a server
    /// </summary>
    [Serializable]
    [MessageType(Id = 8203)]
    public sealed class UpdateRequest : MobileSharpRequest
    {
        #region Properties

        /// <summary>
        /// Gets or sets the context describing what to update
        /// </summary>
        public TargetContext Context { get; set; }

        #endregion

        #region MobileSharpMessage Overrides

        public override void ReadXml(XmlReader xmlReader)
        {
            base.ReadXml(xmlReader);

            xmlReader.Read();
            Context = XmlMessageSerializers.ReadXmlTargetContext(xmlReader);
        }

        public override void WriteXml(XmlWriter xmlWriter)
        {
            base.WriteXml(xmlWriter);

            XmlMessageSerializers.WriteXmlTargetContext(xmlWriter, Context);
        }

        #endregion
    }
}
