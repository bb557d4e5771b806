using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Shared.Messaging.Service
{
    /// <summary>
    /// Base class for responses
    /// </summary>
    [Serializable]
    public abstract class MobileSharpResponse : MobileSharpMessage
    {
        #region Properties

        /// <summary>
        /// Gets or sets the request id that this response is related to
        /// </summary>
        public Guid RequestId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the request succeeded
        /// </summary>
        public bool Succeeded { get; set; }

        /// <summary>
        /// Gets or sets the failure
        /// </summary>
        public Failure Failure { get; set; }

        #endregion

        #region MobileSharpMessage

        /// <summary>
        /// Loads the object from an xml stream
        /// </summary>
        /// <param name="xmlReader">Source xml stream</param>
        /// <exception cref="SerializationException">If the xml stream is missing some parameters</exception>
        public override void ReadXml(XmlReader xmlReader)
        {
            var requestId = xmlReader.GetAttribute("RequestId");
            var succeeded = xmlReader.GetAttribute("Succeeded");
            var failure = xmlReader.GetAttribute("Failure");
            if (string.IsNullOrEmpty(requestId) || string.IsNullOrEmpty(succeeded) || string.IsNullOrEmpty(failure))
            {
                throw new SerializationException("MobileSharpResponse node does not have the necessary attributes");
            }

            RequestId = new Guid(requestId);
            Succeeded = Convert.ToBoolean(succeeded, CultureInfo.InvariantCulture);
            Failure = (Failure)Enum.Parse(typeof(Failure), failure);

            base.ReadXml(xmlReader);
        }

        /// <summary>
        /// Writes the object to an xml stream
        /// </summary>
        /// <param name="xmlWriter">Destination xml stream</param>
        public override void WriteXml(XmlWriter xmlWriter)
        {
            xmlWriter.WriteAttributeString("RequestId", RequestId.ToString());
            xmlWriter.WriteAttributeString("Succeeded", Succeeded.ToString(CultureInfo.InvariantCulture));
            xmlWriter.WriteAttributeString("Failure", Enum.GetName(typeof(Failure), Failure));

            base.WriteXml(xmlWriter);
        }

        #endregion
    }
}
