using System;
using System.Collections.Generic;
using System.Xml;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Messaging.Serialization;

namespace Lantedor.Updater.Shared.Messaging
{
    /// <summary>
    /// Greetings message sent by the client to the server
    /// <remarks>
    /// Contains the host description
    /// </remarks>
    /// </summary>
    [Serializable]
    [MessageType(Id = 12289)]
    public sealed class GreetingsMessage : UpdaterMessage
    {
        #region Properties

        /// <summary>
        /// Get/Set the additional applications
        /// </summary>
        public List<Application> AdditionalApplications { get; set; }


        public Application MainApplication { get; set; }

        #endregion

        #region UpdaterMessage

        /// <summary>
        /// Loads the object from an xml stream
        /// </summary>
        /// <param name="xmlReader">Source xml stream</param>
        public override void ReadXml(XmlReader xmlReader)
        {
            base.ReadXml(xmlReader);

            xmlReader.Read();
            MainApplication = XmlMessageSerializers.ReadXmlApplication(xmlReader);

            AdditionalApplications = new List<Application>(XmlMessageSerializers.ReadXmlApplications(xmlReader));
        }

        /// <summary>
        /// Writes the object to an xml stream
        /// </summary>
        /// <param name="xmlWriter">Destination xml stream</param>
        public override void WriteXml(XmlWriter xmlWriter)
        {
            base.WriteXml(xmlWriter);

            XmlMessageSerializers.WriteXmlApplication(xmlWriter, MainApplication);
            XmlMessageSerializers.WriteXmlApplications(xmlWriter, AdditionalApplications);
        }

        #endregion
    }
}
