using System;
using System.Xml;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Messaging.Serialization;

namespace Lantedor.Updater.Shared.Messaging.Service
{
    /// <summary>
    /// Notify a host that it has been added to a server
    /// </summary>
    [Serializable]
    [MessageType(Id = 8192)]
    public sealed class HostNotificationMessage : MobileSharpMessage
    {
        #region Construction

        /// <summary>
        /// Constructor
        /// </summary>
        public HostNotificationMessage()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="mobileSharpHost">Host description</param>
        public HostNotificationMessage(MobileSharpHost mobileSharpHost)
        {
            MobileSharpHost = mobileSharpHost;
        }

        #endregion

        #region Properties

        public MobileSharpHost MobileSharpHost { get; private set; }

        public override bool CanBeOffline
        {
            get
            {
                return true;
            }
        }

        #endregion

        #region MobileSharpMessage Overrides

        /// <summary>
        /// Loads the object from an xml stream
        /// </summary>
        /// <param name="xmlReader">Source xml stream</param>
        public override void ReadXml(XmlReader xmlReader)
        {
            base.ReadXml(xmlReader);

            xmlReader.Read();
            MobileSharpHost = XmlMessageSerializers.ReadXmlHost(xmlReader) as MobileSharpHost;
        }

        /// <summary>
        /// Writes the object to an xml stream
        /// </summary>
        /// <param name="xmlWriter">Destination xml stream</param>
        public override void WriteXml(XmlWriter xmlWriter)
        {
            base.WriteXml(xmlWriter);

            XmlMessageSerializers.WriteXmlHost(xmlWriter, MobileSharpHost);
        }

        #endregion
    }
}
