using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    /// <summary>
    /// Informs the client of the presence of a Patroller.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities", Name = "PatrollerHost")]
    public sealed class PatrollerHost : Host
    {
        #region Fields

        /// <summary>
        /// Mobilesharps attached to a Patroller
        /// </summary>
        [DataMember]
        private readonly IList<Host> m_mobileSharps = new List<Host>();

        [IgnoreDataMember]
        private object m_mobileSharpsSyncRoot = new object();

        #endregion

        #region Public Properties

        /// <summary>
        /// Returns all mobilesharps attached to a Patroller
        /// </summary>
        public override IEnumerable<Host> AttachedHosts
        {
            get
            {
                IEnumerable<Host> mobileSharps;
                lock (m_mobileSharpsSyncRoot)
                {
                    mobileSharps = m_mobileSharps.ToList();
                }
                return mobileSharps;
            }
        }

        /// <summary>
        /// Gets the patroller application from this instance.
        /// </summary>
        public override Application MainApplication
        {
            get
            {
                return
                    Applications.Where(a => a.Type == ApplicationType.Patroller).Select(a => a as PatrollerApplication)
                                .FirstOrDefault();
            }
            set
            {
                if (value == null)
                {
                    return;
                }

                List<Application> patrollerApplication =
                    Applications.Where(app => app.Type == ApplicationType.Patroller).ToList();
                if (patrollerApplication.Count > 0)
                {
                    foreach (Application application in patrollerApplication)
                    {
                        RemoveApplication(application);
                    }
                }
                AddApplication(value);
            }
        }

        /// <summary>
        /// Specifies that this Host is a Patroller.
        /// </summary>
        public override HostType Type
        {
            get { return HostType.Patroller; }
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Gets the patroller application contained in this host
        /// </summary>
        private PatrollerApplication PatrollerApplication
        {
            get { return Applications.Where(a => a.Type == ApplicationType.Patroller).Select(a => a as PatrollerApplication).FirstOrDefault(); }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Attaches the host.
        /// </summary>
        /// <param name="host">The host to attach.</param>
        public override void AddAttachedHost(Host host)
        {
            lock (m_mobileSharpsSyncRoot)
            {
                if (m_mobileSharps.Contains(host))
                {
                    m_mobileSharps.Remove(host);
                }

                MobileSharpHost mobileSharp = host as MobileSharpHost;
                if (mobileSharp == null)
                {
                    throw new ArgumentException("Host is not a MobileSharp.");
                }

                if (mobileSharp.CameraOrientations == null)
                {
                    throw new ArgumentException("MobileSharp has no Orientation.");
                }

                mobileSharp.PatrollerId = PatrollerApplication != null ? PatrollerApplication.Id : Guid.Empty;
                mobileSharp.Name = mobileSharp.CameraOrientations.ToString();
                m_mobileSharps.Add(host);
            }
        }

        /// <summary>
        /// Determines whether the specified Manifest is supported by the current host instance.
        /// </summary>
        /// <param name="manifestMetadata">The Manifest to examine.</param>
        /// <returns>
        /// <c>true</c> if the specified Manifest is supported; otherwise, <c>false</c>.
        /// </returns>
        public override bool CanReceive(ManifestMetadata manifestMetadata)
        {
            List<Application> matchingApplications = new List<Application>();
            matchingApplications.AddRange(Applications.Where(app => app.Type == manifestMetadata.ApplicationType));

            return matchingApplications.Count > 0 &&
                   matchingApplications.Any(app => String.Equals(app.Version, manifestMetadata.ApplicationVersion, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Remove all client.
        /// </summary>
        public override void ClearAttachedHosts()
        {
            lock (m_mobileSharpsSyncRoot)
            {
                m_mobileSharps.Clear();
            }
        }

        /// <summary>
        /// Creates a copy of the current instance.
        /// </summary>
        /// <returns>
        /// A copy of the current instance.
        /// </returns>
        public override object Clone()
        {
            PatrollerHost host = new PatrollerHost
            {
                Name = Name
            };

            foreach (Application application in Applications)
            {
                host.AddApplication((Application)application.Clone());
            }

            lock (m_mobileSharpsSyncRoot)
            {
                foreach (Host mobileSharp in m_mobileSharps)
                {
                    host.AddAttachedHost((Host)mobileSharp.Clone());
                }
            }

            return host;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns>
        /// true if the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>; otherwise, false.
        /// </returns>
        public override bool Equals(object obj)
        {
            PatrollerHost host = obj as PatrollerHost;

            if (host == null)
            {
                return false;
            }

            if (ReferenceEquals(host, this))
            {
                return true;
            }

            if (host.PatrollerApplication == null || PatrollerApplication == null)
            {
                return false;
            }

            return host.PatrollerApplication.Id == PatrollerApplication.Id;
        }

        /// <summary>
        /// Find a newer version of each client not already attached to current host.
        /// </summary>
        /// <param name="newHost">The new host.</param>
        /// <param name="attachedHosts">The attached hosts found.</param>
        /// <returns>
        /// true if new clients were found; otherwise, false.
        /// </returns>
        public override bool FindAttachedHosts(Host newHost, out ICollection<Host> attachedHosts)
        {
            lock (m_mobileSharpsSyncRoot)
            {
                attachedHosts = new List<Host>();
                PatrollerHost patroller = newHost as PatrollerHost;
                if (patroller == null)
                {
                    return false;
                }

                List<Host> foundMobileSharps = (List<Host>)attachedHosts;

                foreach (Host mobileSharp in patroller.AttachedHosts)
                {
                    if (!m_mobileSharps.Contains(mobileSharp))
                    {
                        foundMobileSharps.Add(mobileSharp);
                    }
                }

                return foundMobileSharps.Count != 0;
            }

        }

        /// <summary>
        /// Find mobileSharps are no longer attached the given host.
        /// </summary>
        /// <param name="newHost">The new host.</param>
        /// <param name="detachedHosts">The attached clients not found.</param>
        /// <returns>
        /// true if clients attached are not present in the given host; otherwise, false.
        /// </returns>
        public override bool FindDetachedHosts(Host newHost, out ICollection<Host> detachedHosts)
        {
            lock (m_mobileSharpsSyncRoot)
            {
                detachedHosts = new List<Host>();
                PatrollerHost patroller = newHost as PatrollerHost;
                if (patroller == null)
                {
                    return false;
                }

                List<Host> removedMobileSharps = (List<Host>) detachedHosts;

                foreach (Host mobileSharp in m_mobileSharps)
                {
                    if (!newHost.AttachedHosts.Contains(mobileSharp))
                    {
                        removedMobileSharps.Add(mobileSharp);
                    }
                }

                return removedMobileSharps.Count != 0;
            }
        }

        /// <summary>
        /// Gets the hash code.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            return PatrollerApplication != null ? PatrollerApplication.Id.GetHashCode() : 0;
        }

        /// <summary>
        /// Indicates if the host's unique identifier is the one given.
        /// </summary>
        /// <param name="id">identifier of the host.</param>
        /// <returns>true if the host uid is the one given, false otherwise.</returns>
        public override bool HasId(Guid id)
        {
            return MainApplication is PatrollerApplication &&
                   ((PatrollerApplication)MainApplication).Id == id;
        }

        /// <summary>
        /// Detaches the host.
        /// </summary>
        /// <param name="mobileSharpHost">The client host.</param>
        public override void RemoveAttachedHost(Host mobileSharpHost)
        {
            lock (m_mobileSharpsSyncRoot)
            {
                if (m_mobileSharps.Contains(mobileSharpHost))
                {
                    m_mobileSharps.Remove(mobileSharpHost);
                }
            }
        }

        /// <summary>
        /// Returns a <see cref="string"/> that represents the object.
        /// </summary>
        /// <returns>Returns a string that represents the object.</returns>
        public override string ToString()
        {
            return string.Format("{0} [{1}]", Type, PatrollerApplication != null ? PatrollerApplication.Id : Guid.Empty);
        }

        #endregion

        #region Private Methods

        [OnDeserialized]
        private void InitializeMobileSharpsSyncRoot(StreamingContext context)
        {
            m_mobileSharpsSyncRoot = new object();
        }

        #endregion
    }
}
