using System;
using System.Runtime.Serialization;
using System.Xml;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Messaging.Serialization;

namespace Lantedor.Updater.Shared.Messaging.Service
{
    /// <summary>
    /// Request to create a new file and to copy it to a specific destination server
    /// </summary>
    [Serializable]
    [MessageType(Id = 8193)]
    public sealed class FileRequest : MobileSharpRequest
    {
        #region Properties

        /// <summary>
        /// Gets or sets the current position in the source file
        /// </summary>
        public long CurrentPosition { get; set; }

        /// <summary>
        /// Gets or sets the file component to write
        /// </summary>
        public UpdateFile UpdateFile { get; set; }

        #endregion

        /// <summary>
        /// Loads the object from an xml stream
        /// </summary>
        /// <param name="xmlReader">Source xml stream</param>
        /// <exception cref="SerializationException">If the stream is corrupt</exception>
        public override void ReadXml(XmlReader xmlReader)
        {
            var position = xmlReader.GetAttribute("Position");
            if (string.IsNullOrEmpty(position))
            {
                throw new SerializationException(string.Format("Corrupt XML file: attribute {0} is missing or incorrect.", "Position"));
            }
            CurrentPosition = long.Parse(position);

            base.ReadXml(xmlReader);

            xmlReader.Read();
            UpdateFile = XmlMessageSerializers.ReadXmlUpdateFile(xmlReader);
        }

        /// <summary>
        /// Writes the object to an xml stream
        /// </summary>
        /// <param name="xmlWriter">Destination xml stream</param>
        public override void WriteXml(XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString("Position", CurrentPosition.ToString());

            base.WriteXml(xmlWriter);

            XmlMessageSerializers.WriteXmlUpdateFile(xmlWriter, UpdateFile);
        }
    }
}
