/*
 * Abstract base for a machine that runs applications. It keeps at most one application of each
 * type in a locked list and answers whether a manifest targets it and what its install status is.
 * Adding, removing and lookup all match applications by type under the same lock, and readers get
 * a copy of the list. Hosts that contain other hosts override the attached-host members; the base
 * has none, and attaching or detaching throws. The list is serialized but the lock object is not,
 * so the lock is recreated after deserialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Lantedor.Updater.Shared.Enumerations;
using Lantedor.Updater.Shared.Services;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    [Serializable]
    [KnownType(typeof(FixedSharpHost))]
    [KnownType(typeof(MobileSharpHost))]
    [KnownType(typeof(PatrollerHost))]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities", Name = "Host")]
    public abstract class Host : ICloneable
    {
        /// <summary>
        /// The only serialized state of the base. AddApplication keeps at most one entry per
        /// application type.
        /// </summary>
        [DataMember]
        private readonly List<Application> m_applications;
        /// <summary>
        /// Excluded from serialization. Data-contract deserialization skips constructors, so
        /// without the OnDeserialized hook this would be null and every lock on it would throw.
        /// </summary>
        [IgnoreDataMember]
        private object m_applicationsSyncRoot;

        protected Host()
        {
            m_applicationsSyncRoot = new object();
            m_applications = new List<Application>();
        }

        /// <summary>
        /// Depth-first order: this host, then each attached host followed by its own attached
        /// hosts. If H has attached hosts A and C, and A has B, the result is H, A, B, C. The base
        /// class yields only itself.
        /// </summary>
        public IEnumerable<Host> AllHosts
        {
            get
            {
                var recursiveHostList = new List<Host> { this };
                foreach (var attachedHost in AttachedHosts)
                {
                    recursiveHostList.AddRange(attachedHost.AllHosts);
                }

                return recursiveHostList;
            }
        }

        public abstract Application MainApplication { get; set; }

        public IEnumerable<Application> Applications
        {
            get
            {
                IEnumerable<Application> result;

                lock (m_applicationsSyncRoot)
                {
                    // The list is copied under the lock, so callers can enumerate the result while
                    // other threads add or remove applications.
                    result = m_applications.ToList();
                }

                return result;
            }
        }

        /// <summary>
        /// The base has no attached hosts and returns a new empty list on each call.
        /// </summary>
        public virtual IEnumerable<Host> AttachedHosts { get { return new List<Host>(); } }

        [DataMember]
        public virtual string Name { get; set; }

        public abstract HostType Type { get; }

        public abstract object Clone();

        /// <summary>
        /// Joins the names with ", " and trims the trailing separator. Names X and Y give "X, Y",
        /// and an empty sequence gives an empty string.
        /// </summary>
        public static string ToString(IEnumerable<Host> hosts)
        {
            StringBuilder stringBuilder = new StringBuilder();

            foreach (var host in hosts)
            {
                stringBuilder.Append(host.Name + ", ");
            }

            if (stringBuilder.Length <= 0) return stringBuilder.ToString();
            return stringBuilder.ToString().Substring(0, stringBuilder.Length - 2);
        }

        /// <summary>
        /// Adds an application to this host.
        /// </summary>
        /// <param name="application">The application to add.</param>
        public void AddApplication(Application application)
        {
            // A null application is ignored.
            if (application == null) return;
            lock (m_applicationsSyncRoot)
            {
                // Any application of the same type is removed first, so the new one replaces it
                // and goes to the end of the list. The lock is re-entrant, so RemoveApplication
                // can take it again inside this block.
                RemoveApplication(application);
                m_applications.Add(application);
            }
        }

        /// <summary>
        /// Adds multiple application to this host.
        /// </summary>
        /// <param name="applications">The application to add.</param>
        public void AddApplications(IEnumerable<Application> applications)
        {
            // Each AddApplication takes the lock separately.
            foreach (var application in applications)
            {
                AddApplication(application);
            }
        }

        /// <summary>
        /// Adds a host to this host (used for composite hosts such as SharpOS and such).
        /// </summary>
        public virtual void AddAttachedHost(Host host)
        {
            throw new NotImplementedException("AddAttachedHost");
        }

        public virtual bool CanReceive(ManifestMetadata manifestMetadata)
        {
            // By default a host can receive a manifest only when it has an application of the
            // targeted type at exactly the version the manifest targets.
            return HasTargetedApplication(manifestMetadata);
        }

        public virtual void ClearAttachedHosts()
        { }

        public virtual bool FindAttachedHosts(Host newHost, out ICollection<Host> attachedHosts)
        {
            // The base reports no attached hosts: an empty collection and false.
            attachedHosts = new List<Host>();
            return false;
        }

        public virtual bool FindDetachedHosts(Host newHost, out ICollection<Host> detachedHosts)
        {
            // The base reports no detached hosts: an empty collection and false.
            detachedHosts = new List<Host>();
            return false;
        }

        /// <summary>
        /// Gets the application of the given type from this host.
        /// </summary>
        /// <param name="applicationType">The application type to pick for.</param>
        /// <returns>The application found, otherwise, null.</returns>
        public virtual Application GetApplication(ApplicationType applicationType)
        {
            Application result;
            lock (m_applicationsSyncRoot)
            {
                // Returns the first application of that type, or null when there is none.
                result = m_applications.FirstOrDefault(a => a.Type == applicationType);
            }

            return result;
        }

        public Application GetApplication(Manifest manifest)
        {
            // Both the manifest and its Metadata must be non-null.
            return GetApplication(manifest.Metadata.ApplicationType);
        }

        public Status GetStatus(ManifestMetadata manifestMetadata)
        {
            // Null or empty metadata means there is nothing to install, so the host is reported up
            // to date.
            if (manifestMetadata == null ||
                manifestMetadata.IsEmpty)
            {
                return Status.UpToDate;
            }

            // Checked first because GetApplication returns null when the type is missing.
            if (!HasApplication(manifestMetadata.ApplicationType))
            {
                return Status.NotAvailable;
            }

            var app = GetApplication(manifestMetadata.ApplicationType);
            // An application with no recorded package is entitled to any manifest of its type.
            if (app.LatestPackageInstalled == null)
            {
                return Status.Entitled;
            }
            // For an upgrade, as for a hotfix, the package is installed when the names of the
            // installed and manifest packages match, ignoring case. Any mismatch falls through to
            // Entitled.
            if (manifestMetadata.UpdateType == UpdateType.Release)
            {
                if (string.Equals(app.LatestPackageInstalled.PackageName, manifestMetadata.PackageName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return Status.Installed;
                }
            }
            else
            {
                if (string.Equals(app.LatestPackageInstalled.PackageName, manifestMetadata.PackageName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return Status.Installed;
                }
            }
            return Status.Entitled;
        }

        /// <summary>
        /// Checks if this host already has an application with this type setup.
        /// </summary>
        /// <param name="applicationType">The application type to look for.</param>
        public bool HasApplication(ApplicationType applicationType)
        {
            bool result;
            lock (m_applicationsSyncRoot)
            {
                result = m_applications.Any(a => a.Type == applicationType);
            }

            return result;
        }

        public virtual bool HasId(Guid id)
        {
            return false;
        }

        public bool HasTargetedApplication(ManifestMetadata manifestMetadata)
        {
            // Checked before GetApplication, which returns null for a missing type.
            if (!HasApplication(manifestMetadata.ApplicationType))
            {
                return false;
            }

            var application = GetApplication(manifestMetadata.ApplicationType);
            // The versions are compared ignoring case under the current culture.
            return string.Equals(application.Version, manifestMetadata.ApplicationVersion, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Checks if this host's applications have different from the given host's applications (different in size or any content differ).
        /// </summary>
        /// <param name="host">The current host.</param>
        public bool HaveApplicationsChanged(Host host)
        {
            // A null host counts as changed. Otherwise the counts must match and each application
            // here must have an Equals match there, in any order.
            if (host == null) return true;
            if (Applications.Count() != host.Applications.Count()) return true;

            foreach (var application in Applications)
            {
                var currentApplication = application;
                var applicationFound = host.Applications.FirstOrDefault(a => a.Equals(currentApplication));
                if (applicationFound == null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes an application from this host.
        /// </summary>
        /// <param name="application">The application to remove.</param>
        public void RemoveApplication(Application application)
        {
            if (application == null) return;
            lock (m_applicationsSyncRoot)
            {
                // Matching is by type, not by reference, so removing any application of type T
                // removes whichever T is stored.
                Application foundApplication = m_applications.FirstOrDefault(a => a.Type == application.Type);
                if (foundApplication != null)
                {
                    m_applications.Remove(foundApplication);
                }
            }
        }

        /// <summary>
        /// Removes a host from this host (used for composite hosts such as SharpOS and such).
        /// </summary>
        public virtual void RemoveAttachedHost(Host host)
        {
            throw new NotImplementedException("RemoveAttachedHost");
        }

        /// <summary>
        /// Replaces the applications installed on this host.
        /// </summary>
        /// <param name="applications">The applications to replace with.</param>
        public void ReplaceApplications(IEnumerable<Application> applications)
        {
            // Applications whose type is not in the argument stay. Only entries of the same type
            // are replaced. Holding the lock for the whole batch stops readers from seeing a
            // partial set.
            lock (m_applicationsSyncRoot)
            {
                AddApplications(applications);
            }
        }

        /// <summary>
        /// Updates the state of the applications installed.
        /// </summary>
        public void UpdateLatestPackageInstalled()
        {
            lock (m_applicationsSyncRoot)
            {
                foreach (var application in m_applications)
                {
                    // SharpOS applications skip UpgradeVersion, but the transcript lookup and
                    // version check below still run for them.
                    if (application.Type != ApplicationType.SharpOS)
                    {
                        application.UpgradeVersion();
                    }
                    // The transcript supplies the latest recorded package for each application.
                    application.LatestPackageInstalled = TranscriptManager.GetLatestPackageInstalled(application);
                    // When the recorded package is for a different version than the one running,
                    // empty metadata for the current type and version replaces it. This keeps
                    // LatestPackageInstalled in step with Version.
                    if (application.Version != application.LatestPackageInstalled.ApplicationVersion)
                    {
                        application.LatestPackageInstalled = ManifestMetadata.BuildEmptyManifestMetadata(application.Type, application.Version);
                    }
                }
            }
        }

        /// <summary>
        /// Runs after deserialization to restore the lock object that the serializer skipped.
        /// </summary>
        [OnDeserialized]
        private void InitializeApplicationsSyncRoot(StreamingContext context)
        {
            m_applicationsSyncRoot = new object();
        }
    }
}
