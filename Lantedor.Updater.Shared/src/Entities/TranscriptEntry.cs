using System;
using System.Xml.Serialization;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Shared.Entities
{
    /// <summary>
    /// Represents a file level transcript entry.
    /// </summary>
    [Serializable]
    public sealed class TranscriptEntry
    {
        #region Public Properties

        /// <summary>
        /// Gets or sets the hash of the underlying file.
        /// </summary>
        [XmlElement("Hash")]
        public byte[] Hash { get; set; }

        /// <summary>
        /// Gets or sets the file operation.
        /// </summary>
        [XmlAttribute("Operation")]
        public TranscriptOperation Operation { get; set; }

        /// <summary>
        /// Gets or sets the path to the file relatively to the application's root directory.
        /// </summary>
        [XmlAttribute("FilePath")]
        public string RelativeFilePath { get; set; }

        #endregion
    }
}
