#region

using Lantedor.Updater.Shared.Enumerations;

using System;
using System.Globalization;
using System.IO;
using System.Xml;

#endregion

namespace Lantedor.Updater.Shared.Messaging.Provider
{
    /// <summary>
    /// The provider uses it to give the client a chunk of the requested update.
    /// </summary>
    [Serializable]
    [MessageType(Id = (uint)MessageId.UpdateFileResponse)]
    public sealed class UpdateFileResponse : UpdateProviderMessage
    {
        #region Public Properties

        /// <summary>
        /// Gets the chunk.
        /// </summary>
        public byte[] Data { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this is the last chunk.
        /// </summary>
        public bool Last { get; private set; }

        /// <summary>
        /// Gets the length.
        /// </summary>
        public int Length { get; private set; }

        /// <summary>
        /// Gets the request id.
        /// </summary>
        public Guid RequestId { get; private set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateFileResponse" /> class.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="data">The chunk.</param>
        /// <param name="last">Should be <c>true</c> if this is the last chunk, <c>false</c> otherwise.</param>
        public UpdateFileResponse(Guid requestId, byte[] data, bool last)
        {
            RequestId = requestId;
            Data = data;
            Length = Data.Length;
            Last = last;
        }

        public UpdateFileResponse()
        {
            
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateFileResponse" /> class.
        /// </summary>
        /// <param name="requestId">The request id.</param>
        /// <param name="data">The chunk.</param>
        /// <param name="length">The length.</param>
        /// <param name="last">Should be <c>true</c> if this is the last chunk, <c>false</c> otherwise.</param>
        public UpdateFileResponse(Guid requestId, byte[] data, int length, bool last)
            : this(requestId, data, last)
        {
            Length = length;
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

            // Make sure the next node is what we expect.
            xmlReader.ReadToDescendant("RequestId");
            if (xmlReader.Name != "RequestId" || xmlReader.NodeType != XmlNodeType.Element)
            {
                throw new System.Runtime.Serialization.SerializationException("Corrupt XML file: node RequestId is missing or incorrect. [UpdateFileResponse].");
            }

            string requestIdText = xmlReader.ReadElementContentAsString();
            if (string.IsNullOrEmpty(requestIdText))
            {
                throw new System.Runtime.Serialization.SerializationException("Corrupt XML file: node RequestId is missing or incorrect. [UpdateFileResponse].");
            }
            RequestId = new Guid(requestIdText);


            // Make sure the next node is what we expect.
            if (xmlReader.Name != "Last" || xmlReader.NodeType != XmlNodeType.Element)
            {
                throw new System.Runtime.Serialization.SerializationException("Corrupt XML file: node Last is missing or incorrect. [UpdateFileResponse].");
            }

            string lastText = xmlReader.ReadElementContentAsString();

            if (string.IsNullOrEmpty(lastText))
            {
                throw new System.Runtime.Serialization.SerializationException("Corrupt XML file: node Last is missing or incorrect. [UpdateFileResponse].");
            }
            Last = bool.Parse(lastText);


            // Make sure the next node is what we expect.
            if (xmlReader.Name != "Data" || xmlReader.NodeType != XmlNodeType.Element)
            {
                throw new System.Runtime.Serialization.SerializationException("Corrupt XML file: node Data is missing or incorrect. [UpdateFileResponse].");
            }

            string dataLength = xmlReader.GetAttribute("Length");
            if (string.IsNullOrEmpty(dataLength))
            {
                throw new System.Runtime.Serialization.SerializationException("Corrupt XML file: Attribute Length is missing or incorrect. [Data].");
            }

            Length = int.Parse(dataLength);
            if (Length < 0)
            {
                throw new System.Runtime.Serialization.SerializationException("Corrupt XML file: Attribute Length is missing or incorrect. [Data].");
            }

            using (var stream = new MemoryStream())
            {
                byte[] buffer = new byte[4096];
                int read;
                while ((read = xmlReader.ReadElementContentAsBase64(buffer, 0, buffer.Length)) > 0)
                {
                    if (stream.Length + read > Length)
                    {
                        throw new System.Runtime.Serialization.SerializationException("Corrupt XML file: Attribute Length is missing or incorrect. [Data].");
                    }
                    stream.Write(buffer, 0, read);
                }

                if (stream.Length != Length)
                {
                    throw new System.Runtime.Serialization.SerializationException("Corrupt XML file: Attribute Length is missing or incorrect. [Data].");
                }

                this.Data = stream.ToArray();
            }
        }

        /// <summary>
        /// Writes the XML.
        /// </summary>
        /// <param name="xmlWriter">The XML writer.</param>
        public override void WriteXml(XmlWriter xmlWriter)
        {
            base.WriteXml(xmlWriter);

            xmlWriter.WriteElementString("RequestId", string.Empty, RequestId.ToString());

            xmlWriter.WriteElementString("Last", string.Empty, Last.ToString(CultureInfo.InvariantCulture));

            xmlWriter.WriteStartElement("Data", string.Empty);
            xmlWriter.WriteAttributeString("Length", Length.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteBase64(this.Data, 0, Length); //Actually an array of bytes.
            xmlWriter.WriteEndElement();
        }

        #endregion
    }
}
