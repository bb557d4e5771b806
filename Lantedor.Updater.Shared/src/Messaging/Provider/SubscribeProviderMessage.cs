#region

using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging.Serialization;

using System;
using System.Xml;

#endregion

namespace Lantedor.Updater.Shared.Messaging.Provider
{
    /// <summary>
    /// The processing host sends this message to all hosts providing updates for its own host.
    /// </summary>
    [Serializable]
    [MessageType(Id = (uint)MessageId.SubscribeProviderMessage)]
    public sealed class SubscribeProviderMessage : UpdateProviderMessage
    {
        #region Public Properties

        /// <summary>
        /// Gets the host.
        /// </summary>
        public Host Host { get; private set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SubscribeProviderMessage" /> class.
        /// </summary>
        /// <param name="host">The subscribing host.</param>
        public SubscribeProviderMessage(Host host)
        {
            Host = host;
        }

        public SubscribeProviderMessage()
        {
        }

        #endregion

        public override bool Equals(object obj)
        {
            SubscribeProviderMessage other = obj as SubscribeProviderMessage;

            if (other == null)
            {
                return false;
            }

            return Host.Equals(other.Host);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="SubscribeProviderMessage"/>.
        /// </returns>
        public override int GetHashCode()
        {
            return Host.GetHashCode();
        }

        #region IXmlSerializable Implementation

        /// <summary>
        /// Reads the XML.
        /// </summary>
        /// <param name="xmlReader">The XML reader.</param>
        public override void ReadXml(XmlReader xmlReader)
        {
            base.ReadXml(xmlReader);

            // Get the next node.
            xmlReader.Read();

            // Get the host.
            this.Host = XmlMessageSerializers.ReadXmlHost(xmlReader);
        }

        /// <summary>
        /// Writes the XML.
        /// </summary>
        /// <param name="xmlWriter">The XML writer.</param>
        public override void WriteXml(XmlWriter xmlWriter)
        {
            base.WriteXml(xmlWriter);

            // Write the Host.
            XmlMessageSerializers.WriteXmlHost(xmlWriter, Host);
        }

        #endregion
    }
}
