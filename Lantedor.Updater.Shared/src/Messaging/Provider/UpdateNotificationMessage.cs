#region

using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging.Serialization;

using System;
using System.Collections.Generic;
using System.Xml;

#endregion

namespace Lantedor.Updater.Shared.Messaging.Provider
{
    /// <summary>
    /// This message is used by the Update Issuer to notify an Update Provider to process an update.
    /// </summary>
    [Serializable]
    [MessageType(Id = (uint)MessageId.UpdateNotificationMessage)]
    public sealed class UpdateNotificationMessage : UpdateProviderMessage
    {
        #region Public Properties

        /// <summary>
        /// Gets the scopes.
        /// </summary>
        /// <value>The scopes.</value>
        public IEnumerable<UpdateScope> Scopes { get; private set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateNotificationMessage" /> class.
        /// </summary>
        /// <param name="scopes">The scopes.</param>
        public UpdateNotificationMessage(IEnumerable<UpdateScope> scopes)
        {
            Scopes = scopes;
        }
    

    public UpdateNotificationMessage()
    {
    }
    #endregion

    #region IXmlSerializable implementation
        
        /// <summary>
        /// Reads the XML.
        /// </summary>
        /// <param name="xmlReader">The XML reader.</param>
        public override void ReadXml(XmlReader xmlReader)
        {
            base.ReadXml(xmlReader);

            // Get the next node.
            xmlReader.Read();

            Scopes = XmlMessageSerializers.ReadXmlUpdateScopes(xmlReader);
        }

        /// <summary>
        /// Writes the XML.
        /// </summary>
        /// <param name="xmlWriter">The XML writer.</param>
        public override void WriteXml(XmlWriter xmlWriter)
        {
            base.WriteXml(xmlWriter);

            XmlMessageSerializers.WriteXmlUpdateScopes(xmlWriter, Scopes);
        }
        #endregion
    }
}
