#region

using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Messaging.Serialization;

using System;
using System.Globalization;
using System.Xml;

#endregion

namespace Lantedor.Updater.Shared.Messaging.Provider
{
    /// <summary>
    /// The client uses it to fetch an update file from one of its providers.
    /// </summary>
    [Serializable]
    [MessageType(Id = (uint)MessageId.UpdateFileRequest)]
    public sealed class UpdateFileRequest : UpdateProviderMessage
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the current position in the file.
        /// </summary>
        public long CurrentPosition { get; set; }

        /// <summary>
        /// Gets the file.
        /// </summary>
        public UpdateFile UpdateFile { get; private set; }

        /// <summary>
        /// Gets the host.
        /// </summary>
        public Host Host { get; private set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateFileRequest" /> class.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="updateFile">The update file.</param>
        public UpdateFileRequest(Host host, UpdateFile updateFile)
        {
            Host = host;
            UpdateFile = updateFile;
            CurrentPosition = 0;
        }

        public UpdateFileRequest()
        {
            
        }
        #endregion

        public override bool Equals(object obj)
        {
            UpdateFileRequest other = obj as UpdateFileRequest;

            if (other == null)
            {
                return false;
            }

            return Host.Equals(other.Host)
                && CurrentPosition == other.CurrentPosition
                && UpdateFile.RelativeFilePath.Equals(other.UpdateFile.RelativeFilePath);
        }

        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="UpdateFileRequest"/>.
        /// </returns>
        public override int GetHashCode()
        {
            return Host.GetHashCode() ^ CurrentPosition.GetHashCode() ^ UpdateFile.RelativeFilePath.GetHashCode();
        }

        #region IXmlSerializable implementation

        /// <summary>
        /// Reads the XML.
        /// </summary>
        /// <param name="xmlReader">The XML reader.</param>
        public override void ReadXml(XmlReader xmlReader)
        {
            CurrentPosition = Convert.ToInt64(xmlReader.GetAttribute("CurrentPosition"), CultureInfo.InvariantCulture);

            base.ReadXml(xmlReader);

            // Get the next node.
            xmlReader.Read();

            // Get the host.
            Host = XmlMessageSerializers.ReadXmlHost(xmlReader);

            // Get the update file.
            UpdateFile = XmlMessageSerializers.ReadXmlUpdateFile(xmlReader);
        }

        /// <summary>
        /// Writes the XML.
        /// </summary>
        /// <param name="xmlWriter">The XML writer.</param>
        public override void WriteXml(XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString("CurrentPosition", string.Empty, CurrentPosition.ToString(CultureInfo.InvariantCulture));

            base.WriteXml(xmlWriter);

            // Write the Host.
            XmlMessageSerializers.WriteXmlHost(xmlWriter, Host);

            // Write the UpdateFile.
            XmlMessageSerializers.WriteXmlUpdateFile(xmlWriter, UpdateFile);
        }

        #endregion
    }
}
