/*
 * Represents one update entry that is exchanged both as a WCF data contract and as an XML element
 * named Update. It carries the target application type and version, the package name, the update
 * kind, a web address, and removal and permission flags. Factory methods build placeholder entries
 * with an empty package name, which IsEmpty then reports, and they choose the update kind from the
 * application type. Equality and the == and != operators compare the package name, application
 * type, update kind and version, ignoring case on the strings. IsCandidate matches an entry to an
 * installed application, while IsNewer searches a list of entries for another package of the same
 * application type and kind.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Lantedor.Updater.Shared.Enumerations;
using System.Collections.Generic;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    /// <summary>
    /// Manifest metadata class for serialization.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared", Name = "ManifestMetadata")]
    [XmlRoot("Update")]
    public sealed class ManifestMetadata : ICloneable
    {
        /// <summary>
        /// version of the updater made to be used when upgrading.
        /// </summary>
        [XmlAttribute("AlternateDeployerUpgrade")]
        [DataMember]
        public string AlternateDeployerForUpgrade { get; set; }

        /// <summary>
        /// Gets or sets the type of the application.
        /// </summary>
        /// <value>
        /// The type of the application.
        /// </value>
        [XmlAttribute("Application")]
        [DataMember]
        public ApplicationType ApplicationType { get; set; }

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>The version.</value>
        [XmlAttribute("Version")]
        [DataMember]
        public string ApplicationVersion { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance can be removed.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance can be removed; otherwise, <c>false</c>.
        /// </value>
        [XmlAttribute("CanBeRemoved")]
        [DataMember]
        public bool CanBeRemoved { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance has application installation path.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has application installation path; otherwise, <c>false</c>.
        /// </value>
        public bool HasApplicationInstallationPath
        {
            // Every application type except SharpFirmware counts as having an installation path;
            // the getter looks at nothing but ApplicationType.
            get { return ApplicationType != ApplicationType.SharpFirmware; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is empty.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is empty; otherwise, <c>false</c>.
        /// </value>
        public bool IsEmpty
        {
            // An entry is empty when its package name is null or empty, which is exactly what the
            // BuildEmpty factories produce; the other fields play no part.
            get { return String.IsNullOrEmpty(PackageName); }
        }

        /// <summary>
        /// Gets or sets the name of the package.
        /// </summary>
        /// <value>The name of the package.</value>
        [XmlAttribute("Package")]
        [DataMember]
        public string PackageName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the update requires permission.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if the update requires permission; otherwise, <c>false</c>.
        /// </value>
        [DataMember]
        [XmlAttribute("SilentUpdate")]
        public bool RequirePermission { get; set; }

        /// <summary>
        /// Gets or sets the type of the update.
        /// </summary>
        /// <value>
        /// The type of the update.
        /// </value>
        [XmlAttribute("Update")]
        [DataMember]
        public UpdateType UpdateType { get; set; }

        /// <summary>
        /// Gets or sets the web update URL.
        /// </summary>
        /// <value>The web update URL.</value>
        [XmlAttribute("WebUpdateUrl")]
        [DataMember]
        public string WebUpdateUrl { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ManifestMetadata"/> class.
        /// </summary>
        public ManifestMetadata()
        {
            // New entries start out removable and needing no permission;
            // BuildEmptyManifestMetadata overrides CanBeRemoved to false for its placeholder
            // entries.
            CanBeRemoved = true;
            RequirePermission = false;
        }

        /// <summary>
        /// Build an empty manifest metadata stucture for an application.
        /// </summary>
        public static ManifestMetadata BuildEmptyHotfix(Application application)
        {
            // Takes the type and version from the application itself, so the placeholder targets
            // exactly that application; the two-argument overload still picks the update kind, so
            // a SharpOS application yields a Release placeholder rather than a Hotfix.
            return BuildEmptyManifestMetadata(application.Type, application.Version);
        }

        /// <summary>
        /// Build an empty manifest metadata stucture for an application type according the update type.
        /// </summary>
        public static ManifestMetadata BuildEmptyManifestMetadata(ApplicationType applicationType, string applicationVersion)
        {
            // SharpOS placeholders are Release entries; every other application type,
            // SharpFirmware included, gets a Hotfix placeholder.
            if (applicationType == ApplicationType.SharpOS)
            {
                return BuildEmptyManifestMetadata(applicationType, applicationVersion, UpdateType.Release);
            }
            return BuildEmptyManifestMetadata(applicationType, applicationVersion, UpdateType.Hotfix);
        }

        /// <summary>
        /// Build an empty manifest metadata stucture for an application type according the update type.
        /// </summary>
        public static ManifestMetadata BuildEmptyManifestMetadata(ApplicationType applicationType, string applicationVersion, UpdateType updateType)
        {
            // PackageName is set to String.Empty rather than left null, so IsEmpty reports true
            // and GetHashCode can call PackageName.GetHashCode; CanBeRemoved is forced to false,
            // unlike the constructor default.
            return new ManifestMetadata
                       {
                           ApplicationType = applicationType,
                           ApplicationVersion = applicationVersion,
                           PackageName = String.Empty,
                           UpdateType = updateType,
                           CanBeRemoved = false
                       };
        }

        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        /// <param name="l">The left.</param>
        /// <param name="r">The r.</param>
        /// <returns>
        /// The result of the operator.
        /// </returns>
        public static bool operator !=(ManifestMetadata l, ManifestMetadata r)
        {
            // Defined in terms of ==, so the two operators always give opposite results, including
            // for null operands.
            return !(l == r);
        }

        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        /// <param name="l">The left.</param>
        /// <param name="r">The r.</param>
        /// <returns>
        /// The result of the operator.
        /// </returns>
        public static bool operator ==(ManifestMetadata l, ManifestMetadata r)
        {
            // Two null references are equal; if only one side is null, the result below is false.
            if (ReferenceEquals(l, null) && ReferenceEquals(r, null))
            {
                return true;
            }
            // ReferenceEquals is used instead of == so the check does not recurse into this
            // operator; a null left operand with a non-null right gives false, and a non-null left
            // defers to Equals, which returns false for a null right.
            return ReferenceEquals(l, null) == false && l.Equals(r);
        }

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>
        /// A new object that is a copy of this instance.
        /// </returns>
        public object Clone()
        {
            // Copies each listed property into a new instance, so later changes to the clone's
            // properties do not affect this one; the strings are shared, which is harmless because
            // strings are immutable.
            return new ManifestMetadata
                       {
                           AlternateDeployerForUpgrade = AlternateDeployerForUpgrade,
                           ApplicationType = ApplicationType,
                           ApplicationVersion = ApplicationVersion,
                           CanBeRemoved = CanBeRemoved,
                           PackageName = PackageName,
                           RequirePermission = RequirePermission,
                           UpdateType = UpdateType,
                           WebUpdateUrl = WebUpdateUrl
                       };
        }

        /// <summary>
        /// Determines whether the specified <see cref="System.Object"/> is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="System.Object"/> to compare with this instance.</param>
        /// <returns>
        /// 	<c>true</c> if the specified <see cref="System.Object"/> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            // The as cast yields null for null input or for any other type; the comparison with
            // null goes through the overloaded operator, whose both-null branch returns true
            // without calling Equals, so there is no recursion.
            ManifestMetadata metadata = obj as ManifestMetadata;
            if (metadata == null)
            {
                return false;
            }
            // Package name and version compare case-insensitively under the current culture, so
            // 'Patch1' for version '2.0' equals 'PATCH1' for version '2.0';
            // AlternateDeployerForUpgrade, CanBeRemoved, RequirePermission and WebUpdateUrl are
            // not compared.
            return String.Equals(PackageName, metadata.PackageName, StringComparison.CurrentCultureIgnoreCase) &&
                   ApplicationType == metadata.ApplicationType && UpdateType == metadata.UpdateType &&
                   String.Equals(ApplicationVersion, metadata.ApplicationVersion, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. 
        /// </returns>
        public override int GetHashCode()
        {
            // XORs the hash codes of the four fields that Equals compares; PackageName and
            // ApplicationVersion must be non-null, or this call throws.
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(PackageName) ^ ApplicationType.GetHashCode() ^ UpdateType.GetHashCode() ^ StringComparer.CurrentCultureIgnoreCase.GetHashCode(ApplicationVersion);
        }

        /// <summary>
        /// Determines whether the specified application is a candidate.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <returns>
        ///   <c>true</c> if the specified application is candidate; otherwise, <c>false</c>.
        /// </returns>
        public bool IsCandidate(Application application)
        {
            // Matches on application type and a case-insensitive version only; package name and
            // update kind are ignored, so a placeholder built by BuildEmptyHotfix for an
            // application is a candidate for that same application.
            return (ApplicationType == application.Type) && String.Equals(ApplicationVersion, application.Version, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Determines whether [is newer] [the specified authorizations].
        /// </summary>
        /// <param name="authorizations">The authorizations.</param>
        /// <returns>
        /// 	<c>true</c> if [is newer] [the specified authorizations]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsNewer(IEnumerable<ManifestMetadata> authorizations)
        {
            // For Release entries the version must also match; for any other update kind, an entry
            // for a different version still counts.
            if (UpdateType == UpdateType.Release)
            {
                // True when some entry has the same application type, the Release kind and the
                // same version but a different package name; the package test uses != on strings
                // and is case-sensitive, unlike Equals. For example, for this entry
                // Release/1.0/'A', an entry Release/1.0/'B' makes the result true.
                return authorizations.Any(metadata => metadata.ApplicationType == ApplicationType && metadata.UpdateType == UpdateType && String.Equals(metadata.ApplicationVersion, ApplicationVersion, StringComparison.CurrentCultureIgnoreCase) &&
                    metadata.PackageName != PackageName);
            }
            // Here the version is ignored: any entry of the same type and kind with a different
            // package name makes the result true, while an empty list or one whose entries all
            // name this package gives false.
            return authorizations.Any(metadata => metadata.ApplicationType == ApplicationType && metadata.UpdateType == UpdateType && metadata.PackageName != PackageName);
        }
    }
}
