using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace Lantedor.Updater.Shared.Messaging.Service
{
    /// <summary>
    /// Response to a FileRequest
    /// </summary>
    [Serializable]
    [MessageType(Id = 8194)]
    public sealed class FileResponse : MobileSharpMessage
    {
        #region Properties

        /// <summary>
        /// Gets or sets the data of the file chunk
        /// </summary>
        public byte[] Data { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this is the last response in the stream
        /// </summary>
        public bool Last { get; set; }

        /// <summary>
        /// Gets or sets the amount of data, in bytes, to stream at once
        /// </summary>
        public int Length { get; set; }

        /// <summary>
        /// Gets or sets the new position in the source file
        /// </summary>
        public long NewPosition { get; set; }

        /// <summary>
        /// Gets or sets the request id that this response is related to
        /// </summary>
        public Guid RequestId { get; set; }

        #endregion

        /// <summary>
        /// Loads the object from an xml stream
        /// </summary>
        /// <param name="xmlReader">Source xml stream</param>
        /// <exception cref="SerializationException">If the stream is corrupt</exception>
        public override void ReadXml(XmlReader xmlReader)
        {
            var requestId = xmlReader.GetAttribute("RequestId");
            if (string.IsNullOrEmpty(requestId))
            {
                throw new SerializationException(string.Format("Corrupt XML file: attribute {0} is missing or incorrect.", "RequestId"));
            }
            RequestId = new Guid(requestId);

            var lastResponse = xmlReader.GetAttribute("Last");
            if (string.IsNullOrEmpty(lastResponse))
            {
                throw new SerializationException(string.Format("Corrupt XML file: attribute {0} is missing or incorrect.", "Last"));
            }
            Last = Convert.ToBoolean(lastResponse, CultureInfo.InvariantCulture);

            var newPosition = xmlReader.GetAttribute("NewPosition");
            if (string.IsNullOrEmpty(newPosition))
            {
                throw new SerializationException(string.Format("Corrupt XML file: attribute {0} is missing or incorrect.", "NewPosition"));
            }
            NewPosition = Convert.ToInt64(newPosition, CultureInfo.InvariantCulture);

            base.ReadXml(xmlReader);

            xmlReader.Read();

            if (xmlReader.Name != "Data")
            {
                throw new SerializationException(string.Format("Corrupt XML file: Node {0} is missing or incorrect.", "Data"));
            }
            var lengthAttribute = xmlReader.GetAttribute("Length");
            if (string.IsNullOrEmpty(lengthAttribute))
            {
                var dataAsString = xmlReader.ReadString();
                Data = Convert.FromBase64String(dataAsString);
                Length = Data.Length;
            }
            else
            {
                Length = Convert.ToInt32(lengthAttribute, CultureInfo.InvariantCulture);
                if (Length < 0)
                {
                    throw new SerializationException(string.Format("Corrupt XML file: attribute {0} is missing or incorrect.", "Length"));
                }
                using (var data = new MemoryStream())
                {
                    var buffer = new byte[4096];
                    var total = 0;
                    while (total < Length)
                    {
                        var read = xmlReader.ReadElementContentAsBase64(buffer, 0, Math.Min(buffer.Length, Length - total));
                        if (read == 0)
                        {
                            break;
                        }
                        data.Write(buffer, 0, read);
                        total += read;
                    }
                    if (total != Length)
                    {
                        throw new SerializationException(string.Format("Corrupt XML file: Node {0} is missing or incorrect.", "Data"));
                    }
                    Data = data.ToArray();
                }
            }
        }

        /// <summary>
        /// Writes the object to an xml stream
        /// </summary>
        /// <param name="xmlWriter">Destination xml stream</param>
        public override void WriteXml(XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString("RequestId", RequestId.ToString());
            xmlWriter.WriteAttributeString("Last", Last.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("NewPosition", NewPosition.ToString(CultureInfo.InvariantCulture));

            base.WriteXml(xmlWriter);

            xmlWriter.WriteStartElement("Data", string.Empty);
            xmlWriter.WriteAttributeString("Length", Length.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteBase64(Data, 0, Length);
            xmlWriter.WriteEndElement();
        }
    }
}
