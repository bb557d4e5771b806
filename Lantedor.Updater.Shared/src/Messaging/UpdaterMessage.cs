using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Lantedor.Updater.Shared.Net;

namespace Lantedor.Updater.Shared.Messaging
{
    /// <summary>
    /// Base class for all messages
    /// </summary>
    [Serializable]
    public abstract class UpdaterMessage : IUpdaterMessage, IXmlSerializable
    {
        #region Construction

        /// <summary>
        /// Constructor
        /// </summary>
        protected UpdaterMessage()
        {
            Id = Guid.NewGuid();
            Timestamp = DateTime.UtcNow;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a flag indicating whether the message can be treated while disconnected
        /// </summary>
        public virtual bool CanBeOffline
        {
            get { return false; }
        }

        /// <summary>
        /// Gets or sets the endpoint
        /// </summary>
        public IEndpoint Endpoint { get; set; }

        /// <summary>
        /// Returns the message id
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether to treat this message if we are disconnected
        /// </summary>
        public bool IsOffline { get; set; }

        /// <summary>
        /// Returns the timestamp
        /// </summary>
        public DateTime Timestamp { get; set; }

        #endregion

        #region IXmlSerializable

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Loads the object from an xml stream
        /// </summary>
        /// <param name="xmlReader">Source xml stream</param>
        public virtual void ReadXml(XmlReader xmlReader)
        {
            var id = xmlReader.GetAttribute("Id");
            if (!string.IsNullOrEmpty(id))
            {
                Id = new Guid(id);
            }
            var isOffline = xmlReader.GetAttribute("IsOffline");
            if (!string.IsNullOrEmpty(isOffline))
            {
                IsOffline = string.Compare("1", isOffline) == 0;
            }
            var timestamp = xmlReader.GetAttribute("Timestamp");
            long temp;
            if (!string.IsNullOrEmpty(timestamp) && long.TryParse(timestamp, out temp))
            {
                Timestamp = new DateTime(temp);
            }
            xmlReader.MoveToContent();
        }

        /// <summary>
        /// Writes the object to an xml stream
        /// </summary>
        /// <param name="xmlWriter">Destination xml stream</param>
        public virtual void WriteXml(XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString("Id", Id.ToString());
            xmlWriter.WriteAttributeString("Timestamp", Timestamp.Ticks.ToString());
            xmlWriter.WriteAttributeString("IsOffline", IsOffline ? "1" : "0");
        }

        #endregion
    }
	
}
