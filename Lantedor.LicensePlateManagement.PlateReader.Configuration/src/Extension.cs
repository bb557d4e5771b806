/*
 * Describes an installed extension by type, version and Guid. It adds a display name taken from
 * the enum member name and a flag for the special "Auto" version. The constructor derives Name and
 * IsAuto, and every property is read-only from outside.
 */
using System;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    /// <summary>
    /// Extension class.
    /// </summary>
    public class Extension
    {
        /// <summary>
        /// Auto configuration version.
        /// </summary>
        public const string AutoConfigurationVersion = "Auto";

        /// <summary>
        /// Gets a value indicating whether it can sync time.
        /// </summary>
        public bool CanSyncTime { get; private set; }

        /// <summary>
        /// Gets the GUID.
        /// </summary>
        public Guid Guid { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this instance is Auto configuration.
        /// </summary>
        public bool IsAuto { get; private set; }

        /// <summary>
        /// Gets the name of the extension.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the type.
        /// </summary>
        public ExtensionType Type { get; private set; }

        /// <summary>
        /// Gets the version of the extension.
        /// </summary>
        public string Version { get; private set; }

        /// <summary>
        /// Class constructor.
        /// </summary>
        /// <param name="type">Extension type.</param>
        /// <param name="version">Version.</param>
        /// <param name="guid">Extension Guid.</param>
        /// <param name="canSyncTime">Whether it can sync time.</param>
        public Extension(ExtensionType type, string version, Guid guid, bool canSyncTime = false)
        {
            Type = type;
            // Enum.GetName returns null for a value that is not a defined ExtensionType member,
            // which leaves Name null.
            Name = Enum.GetName(typeof(ExtensionType), type);
            Version = version;
            Guid = guid;
            // This is an exact, case-sensitive match against "Auto". The version must not be null
            // here, since Equals is called on it.
            IsAuto = Version.Equals(AutoConfigurationVersion);
            CanSyncTime = canSyncTime;
        }

        /// <summary>
        /// To display the useful information for Extension.
        /// </summary>
        /// <returns>The name and version of the Extension.</returns>
        public override string ToString()
        {
            // With no version the name alone is shown; otherwise the name and version are joined
            // with " - ".
            if (string.IsNullOrEmpty(Version))
            {
                return Name;
            }

            return Name + " - " + Version;
        }
    }
}
