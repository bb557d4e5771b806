/*
 * Represents one log entry as XML and converts it to and from an XML string through one shared
 * serializer. Deserialize locks that serializer while it briefly attaches empty handlers for
 * unknown attributes, elements and nodes, so extra content in the input is passed over without any
 * action. Serialize writes the current property values.
 */
using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.Logger
{
    //logEntry object
    [Serializable]
    [XmlRoot("LogEntry")]
    public class XmlLogEntry
    {
        #region Fields

        /// <summary>
        /// Built once and shared by every Deserialize and Serialize call; Deserialize also locks on
        /// it.
        /// </summary>
        private static readonly XmlSerializer LogSerializer = new XmlSerializer(typeof(XmlLogEntry));

        #endregion

        #region Constructors

        /// <summary>
        /// Default XmlLogEntry.
        /// </summary>
        public XmlLogEntry()
        {
            // The serializer runs this constructor before reading elements, so input that lacks
            // EnableSourceOnRegistration deserializes with it set to true.
            EnableSourceOnRegistration = true;
        }

        #endregion

        #region Properties

        [XmlElement(ElementName = "EnableSourceOnRegistration")]
        public bool EnableSourceOnRegistration { get; set; }

        [XmlElement(ElementName = "ExceptionText")]
        public string ExceptionText { get; set; }

        [XmlElement(ElementName = "Message")]
        public string Message { get; set; }

        [XmlElement(ElementName = "Severity")]
        public string Severity { get; set; }

        [XmlElement(ElementName = "Source")]
        public string Source { get; set; }

        #endregion

        #region Serialization

        static void OnXmlSerializerUnknownAttribute(object sender, XmlAttributeEventArgs e)
        {
            // Ignore unknown properties
        }

        static void OnXmlSerializerUnknownElement(object sender, XmlElementEventArgs e)
        {
            // Ignore unknown properties
        }

        static void OnXmlSerializerUnknownNode(object sender, XmlNodeEventArgs e)
        {
            // Ignore unknown properties
        }

        /// <summary>Creates a new instance of <see cref="XmlLogEntry"/> from its xml string.</summary>
        /// <param name="xml">Serialized xml of a log entry.</param>
        /// <returns>New instance of <see cref="XmlLogEntry"/>.</returns>
        /// <exception cref="InvalidOperationException">The operation failed.</exception>
        public static XmlLogEntry Deserialize(string xml)
        {
            using (var stringReader = new StringReader(xml))
            {
                // The lock keeps one thread's handlers from being attached or removed while
                // another thread deserializes with the same instance.
                lock (LogSerializer)
                {
                    LogSerializer.UnknownAttribute += OnXmlSerializerUnknownAttribute;
                    LogSerializer.UnknownElement += OnXmlSerializerUnknownElement;
                    LogSerializer.UnknownNode += OnXmlSerializerUnknownNode;
                    try
                    {
                        // Malformed XML or a root element other than LogEntry makes the serializer
                        // throw InvalidOperationException.
                        return LogSerializer.Deserialize(stringReader) as XmlLogEntry;
                    }
                    finally
                    {
                        // Removing the handlers in finally, even when deserializing throws, keeps
                        // them from piling up on the static serializer across calls.
                        LogSerializer.UnknownAttribute -= OnXmlSerializerUnknownAttribute;
                        LogSerializer.UnknownElement -= OnXmlSerializerUnknownElement;
                        LogSerializer.UnknownNode -= OnXmlSerializerUnknownNode;
                    }
                }
            }
        }

        /// <summary>Serializes this <see cref="XmlLogEntry"/> instance.</summary>
        /// <returns>The serialized <see cref="XmlLogEntry"/>.</returns>
        /// <exception cref="InvalidOperationException">The operation failed.</exception>
        public string Serialize()
        {
            var stringBuilder = new StringBuilder();
            // StringWriter reports UTF-16, so the XML declaration written here names utf-16 as its
            // encoding.
            using (var stringWriter = new StringWriter(stringBuilder))
            {
                LogSerializer.Serialize(stringWriter, this);
            }

            return stringBuilder.ToString();
        }

        #endregion
    }
}
