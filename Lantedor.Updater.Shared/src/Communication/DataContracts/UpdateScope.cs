/*
 * Groups manifests that share one application type and update type, together with the hosts
 * allowed to receive them. Group builds scopes from loose manifests, and Merge and MergeAndRemove
 * fold scopes with the same pair together. The lookup methods find the manifest that matches the
 * application version a host reports. Scope equality looks only at the type pair, so two scopes
 * with different manifests or hosts compare equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    /// <summary>
    /// An update scope defines a set of host and a set of manifests
    /// </summary>
    [DataContract(Name = "UpdateScope", Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared")]
    [Serializable]
    public sealed class UpdateScope
    {
        /// <summary>
        /// Hosts and manifests are private lists serialized as fields; the public properties return
        /// them as IEnumerable without copying.
        /// </summary>
        [DataMember]
        private readonly IList<Host> m_hosts;
        [DataMember]
        private readonly IList<Manifest> m_manifests;

        /// <summary>
        /// Explicit member names fix the serialized element names, so they do not depend on the
        /// property names.
        /// </summary>
        [DataMember(Name = "_x003C_ApplicationType_x003E_k__BackingField")]
        public ApplicationType ApplicationType { get; private set; }

        public IEnumerable<Host> Hosts
        {
            get { return m_hosts; }
        }

        public bool IsEmpty
        {
            // A scope is empty when it has no manifests; hosts are not counted.
            get { return m_manifests.Count == 0; }
        }

        public IEnumerable<Manifest> Manifests
        {
            get { return m_manifests; }
        }

        [DataMember(Name = "_x003C_RequirePermission_x003E_k__BackingField")]
        public bool RequirePermission { get; private set; }

        [DataMember(Name = "_x003C_UpdateType_x003E_k__BackingField")]
        public UpdateType UpdateType { get; private set; }

        public IEnumerable<string> Versions
        {
            // Yields one entry per manifest, so a duplicated version appears more than once.
            get { return from manifest in m_manifests select manifest.Metadata.ApplicationVersion; }
        }

        public UpdateScope(ApplicationType applicationType, UpdateType updateType, bool requirePermission)
        {
            ApplicationType = applicationType;
            UpdateType = updateType;
            RequirePermission = requirePermission;
            m_manifests = new List<Manifest>();
            m_hosts = new List<Host>();
        }

        public UpdateScope(Manifest manifest, Host authorizedHost)
            : this(manifest, new[] { authorizedHost })
        {            
        }

        public UpdateScope(Manifest manifest, IEnumerable<Host> authorizedHosts)
        {
            // The scope takes its type pair and permission flag from this manifest and copies the
            // host sequence into a new list.
            ApplicationType = manifest.Metadata.ApplicationType;
            UpdateType = manifest.Metadata.UpdateType;
            RequirePermission = manifest.Metadata.RequirePermission;
            m_hosts = new List<Host>(authorizedHosts);
            m_manifests = new List<Manifest> { manifest };
        }

        public static IEnumerable<UpdateScope> Group(IEnumerable<Manifest> manifests)
        {
            IList<UpdateScope> collections = new List<UpdateScope>();

            foreach (Manifest manifest in manifests)
            {
                ApplicationType applicationType = manifest.Metadata.ApplicationType;
                UpdateType updateType = manifest.Metadata.UpdateType;
                // Linear search: each manifest joins the first scope with its type pair, or a new
                // scope is created for it.
                UpdateScope manifestCollection = collections.FirstOrDefault(c => c.ApplicationType == applicationType && c.UpdateType == updateType);
                if (manifestCollection == null)
                {
                    // RequirePermission comes from the first manifest of each pair; later
                    // manifests with a different flag do not change it.
                    manifestCollection = new UpdateScope(applicationType, updateType, manifest.Metadata.RequirePermission);
                    collections.Add(manifestCollection);
                }

                // Manifests are added straight to the list, so unlike Add this keeps duplicates.
                manifestCollection.m_manifests.Add(manifest);
            }
            return collections;
        }

        public static bool HaveSameManifests(UpdateScope leftCollection, UpdateScope rightCollection)
        {
            // Counting Versions is the same as counting manifests. With equal counts, every left
            // manifest must also be found in the right list using Manifest equality.
            if (leftCollection.Versions.Count() != rightCollection.Versions.Count())
            {
                return false;
            }

            foreach (Manifest version in leftCollection.Manifests)
            {
                if (!rightCollection.m_manifests.Contains(version))
                {
                    return false;
                }
            }
            return true;
        }

        public static ICollection<UpdateScope> Merge(IEnumerable<UpdateScope> scopes)
        {
            IList<UpdateScope> manifestCollections = new List<UpdateScope>();
            foreach (UpdateScope scope in scopes)
            {
                ApplicationType applicationType = scope.ApplicationType;
                UpdateType updateType = scope.UpdateType;
                // The first scope seen for a pair is kept in the result and later scopes of that
                // pair are merged into it, so that input object is changed in place.
                UpdateScope collection = manifestCollections.FirstOrDefault(s => s.ApplicationType == applicationType && s.UpdateType == updateType);
                if (collection == null)
                {
                    manifestCollections.Add(scope);
                    continue;
                }
                collection.Merge(scope);
            }

            return manifestCollections;
        }

        public void Add(Host host)
        {
            if (m_hosts.Contains(host))
            {
                return;
            }

            m_hosts.Add(host);
        }

        public void Add(IEnumerable<Host> hosts)
        {
            foreach (Host host in hosts)
            {
                Add(host);
            }
        }

        public void Add(IEnumerable<Manifest> manifests)
        {
            foreach (Manifest manifest in manifests)
            {
                Add(manifest);
            }
        }

        public void Add(Manifest manifest)
        {
            if (manifest.Metadata.ApplicationType != ApplicationType || manifest.Metadata.UpdateType != UpdateType)
            {
                // A manifest of a different pair is rejected with an empty message; a manifest
                // equal to one already present is ignored.
                throw new InvalidOperationException("");
            }

            if (m_manifests.Contains(manifest))
            {
                return;
            }

            m_manifests.Add(manifest);
        }

        public bool Contains(Manifest manifest)
        {
            return m_manifests.Contains(manifest);
        }

        public override bool Equals(object obj)
        {
            var updateScope = obj as UpdateScope;
            if (updateScope == null)
            {
                return false;
            }

            // Only the type pair is compared, which matches GetHashCode.
            return ApplicationType.Equals(updateScope.ApplicationType) && UpdateType.Equals(updateScope.UpdateType);
        }

        public override int GetHashCode()
        {
            return ApplicationType.GetHashCode() ^ UpdateType.GetHashCode();
        }

        public Manifest GetManifest(Host host)
        {
            Application application = host.GetApplication(ApplicationType);
            if (application == null)
            {
                return null;
            }

            return GetManifest(application.Version);
        }

        public Manifest GetManifest(string version)
        {
            // When no manifest matches, an empty manifest with no files is returned for that
            // version, so the result is never null. Version matching is ordinal and ignores case.
            return FindManifest(version) ?? new Manifest(ManifestMetadata.BuildEmptyManifestMetadata(ApplicationType, version, UpdateType), new List<UpdateFile>());
        }

        public bool HasVersion(Host host)
        {
            Application application = host.GetApplication(ApplicationType);
            if (application == null)
            {
                return false;
            }

            // True only when the host has this application and a manifest exists for its version.
            return FindManifest(application.Version) != null;
        }

        private Manifest FindManifest(string version)
        {
            return m_manifests.FirstOrDefault(m => string.Equals(m.Metadata.ApplicationVersion, version, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsAuthorized(Host host)
        {
            // Uses Host equality, the same test Add uses to skip duplicates.
            return m_hosts.Any(h => h.Equals(host));
        }

        public void Merge(UpdateScope updateScope)
        {
            if (ApplicationType != updateScope.ApplicationType || UpdateType != updateScope.UpdateType)
            {
                throw new InvalidOperationException(
                    "Cannot merge manifest because it has different ClientType / UpdateType.");
            }

            // Both lists become unions: manifests and hosts already present are skipped.
            foreach (Manifest manifest in updateScope.m_manifests)
            {
                if (!m_manifests.Contains(manifest))
                {
                    m_manifests.Add(manifest);
                }
            }
            foreach (Host host in updateScope.Hosts)
            {
                if (!m_hosts.Contains(host))
                {
                    m_hosts.Add(host);
                }
            }
        }

        /// <summary>
        /// Merges the specified update scope. If manifest already in list with different version remove the old one
        /// </summary>
        /// <param name="updateScope">The scope to merge.</param>
        public void MergeAndRemove(UpdateScope updateScope)
        {
            if (ApplicationType != updateScope.ApplicationType || UpdateType != updateScope.UpdateType)
            {
                throw new InvalidOperationException(
                    "Cannot merge manifest because it has different ApplicationType / UpdateType.");
            }

            foreach (Manifest newManifest in updateScope.m_manifests)
            {
                if (!m_manifests.Contains(newManifest))
                {
                    // Same-version manifests are found with exact string equality, unlike
                    // FindManifest, which ignores case. Example: this scope holds manifest A for
                    // "1.0" and the incoming scope brings B, also "1.0" but not equal to A. A is
                    // removed and B is added, leaving one manifest for "1.0".
                    var manifestWithSameVersion = m_manifests.Where(m => m.Metadata.ApplicationVersion == newManifest.Metadata.ApplicationVersion).ToList();
                    foreach (var manifest in manifestWithSameVersion)
                    {
                        m_manifests.Remove(manifest);
                    }
                    m_manifests.Add(newManifest);
                }
            }

            foreach (Host host in updateScope.Hosts)
            {
                if (!m_hosts.Contains(host))
                {
                    m_hosts.Add(host);
                }
            }
        }
    }
}
