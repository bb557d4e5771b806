#region

using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Communication.DataContracts.Notifications;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging.Serialization;

using System;
using System.Xml;

#endregion

namespace Lantedor.Updater.Shared.Messaging.Provider
{
    /// <summary>
    /// This message tells the issuer that the updater has finished processing one of the application's update.
    /// 
    /// When it arrives to the Update Issuer its UpdateNotification gets updated with the resulting status.
    /// </summary>
    [Serializable]
    [MessageType(Id = (uint)MessageId.ProviderStatusNotification)]
    public sealed class ProviderStatusNotification : UpdateProviderMessage
    {
        /// <summary>
        /// Gets or sets the update result.
        /// </summary>
        public Status Status { get; set; }

        /// <summary>
        /// Gets or sets the failure reason for the update.
        /// </summary>
        /// <value>
        /// The failure reason for the update.
        /// </value>
        public Failure Failure { get; set; }

        public Host Host { get; set; }

        public ManifestMetadata ManifestMetadata { get; set; }

        public Progress Progress { get; set; }

        public override bool CanBeOffline
        {
            get
            {
                return true;
            }
        }

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ProviderStatusNotification" /> class.
        /// </summary>
        public ProviderStatusNotification()
        {
            Status = Status.NotAvailable;

            Failure = Failure.None;

            Timestamp = DateTime.UtcNow;

            Progress = new NullProgress();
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

            var temp = xmlReader.GetAttribute("Status");

            if (string.IsNullOrEmpty(temp))
            {
                throw new System.Runtime.Serialization.SerializationException("Corrupt XML file: Attribute Status is missing or incorrect. [ProviderStatusNotification].");
            }
            Status = (Status)Enum.Parse(typeof(Status), temp);

            temp = xmlReader.GetAttribute("Failure");

            if (string.IsNullOrEmpty(temp))
            {
                throw new System.Runtime.Serialization.SerializationException("Corrupt XML file: Attribute Failure is missing or incorrect. [ProviderStatusNotification].");
            }

            try
            {
                Failure = (Failure)Enum.Parse(typeof(Failure), temp);

            }
            catch
            {
                Failure = Failure.Unknown;
            }


            // Get the next node.
            xmlReader.Read();


            // Get the host.
            this.Host = XmlMessageSerializers.ReadXmlHost(xmlReader);

            ManifestMetadata = XmlMessageSerializers.ReadXmlManifestMetadata(xmlReader);
        }

        /// <summary>
        /// Writes the XML.
        /// </summary>
        /// <param name="xmlWriter">The XML writer.</param>
        public override void WriteXml(XmlWriter xmlWriter)
        {
            base.WriteXml(xmlWriter);

            xmlWriter.WriteAttributeString("Status", string.Empty, Enum.GetName(typeof(Status), Status));

            xmlWriter.WriteAttributeString("Failure", string.Empty, Enum.GetName(typeof(Failure), Failure));

            // Write the Host.
            XmlMessageSerializers.WriteXmlHost(xmlWriter, Host);

            XmlMessageSerializers.WriteXmlManifestMetadata(xmlWriter, ManifestMetadata);
        }

        #endregion
    }
}
