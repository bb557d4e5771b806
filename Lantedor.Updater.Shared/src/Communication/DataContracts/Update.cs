#region

using Lantedor.Updater.Shared.Enumerations;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

#endregion

namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    /// <summary>
    /// Instances of <see cref="Update"/> are instantiated by the engines after receiving or sending an update.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared", Name = "Update")]
    [Serializable]
    public sealed class Update
    {
        #region Public Properties

        /// <summary>
        /// Gets a value indicating whether [discarded].
        /// </summary>
        public bool Discarded { get; set; }

        /// <summary>
        /// Gets a value indicating whether this <see cref="Update"/> has unsuccessful targets.
        /// </summary>
        /// <value>
        /// <c>true</c> if this <see cref="Update"/> has unsuccessful targets; otherwise, <c>false</c>.
        /// </value>
        public bool HasUnsuccessfulTargets
        {
            get
            {
                return UnsuccessfulTargets.Count() != 0;
            }
        }

        /// <summary>
        /// Gets or sets the globally unique identifier of this <see cref="Update"/>.
        /// </summary>
        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// Gets the targets that are contained in this <see cref="Update"/> and have not been updated yet.
        /// </summary>
        /// <value>
        /// The unsuccessful targets.
        /// </value>
        public IEnumerable<TargetContext> UnsuccessfulTargets
        {
            get
            {
                return Targets.Where(c => !c.Result.Succeeded);
            }
        }

        /// <summary>
        /// Gets the type of the application being updated.
        /// </summary>
        /// <value>
        /// The type of the application.
        /// </value>
        public ApplicationType ApplicationType
        {
            get
            {
                return Scope.ApplicationType;
            }
        }

        /// <summary>
        /// Gets the type of the update.
        /// </summary>
        /// <value>
        /// The type of the update.
        /// </value>
        public UpdateType UpdateType
        {
            get
            {
                return Scope.UpdateType;
            }
        }

        /// <summary>
        /// Gets the scope of this update.
        /// </summary>
        [DataMember]
        public UpdateScope Scope { get; private set; }

        /// <summary>
        /// Gets the targets contained in this <see cref="Update"/>.
        /// </summary>
        [DataMember]
        public IEnumerable<TargetContext> Targets { get; private set; }

        #endregion

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Update" /> class.
        /// </summary>
        /// <param name="updateScope">The <see cref="Update" /> scope.</param>
        /// <param name="targetContexts">The target contexts.</param>
        private Update(UpdateScope updateScope, IEnumerable<TargetContext> targetContexts)
        {
            Id = Guid.NewGuid();

            Scope = updateScope;

            Targets = targetContexts;
        }

        public Update()
        {
            
        }
        #endregion

        /// <summary>
        /// Called by all hosts.
        /// Instantiates a new <see cref="Update"/> that is related to only one target.
        /// </summary>
        /// <param name="manifest">This host's manifest.</param>
        /// <param name="host">The host.</param>
        /// <returns>The update.</returns>
        public static Update New(Manifest manifest, Host host)
        {
            IList<TargetContext> contexts = new List<TargetContext>();
            var scope = new UpdateScope(manifest, host);

            contexts.Add(new TargetContext { Host = host, Manifest = manifest, ApplicationType = manifest.Metadata.ApplicationType });

            return new Update(scope, contexts);
        }

        /// <summary>
        /// Called by the update issuer.
        /// Creates the update.
        /// </summary>
        /// <param name="updateScope">This update's scope.</param>
        /// <param name="hosts">The hosts.</param>
        /// <returns>The update.</returns>
        public static Update New(UpdateScope updateScope, IEnumerable<Host> hosts)
        {
            IList<TargetContext> contexts = new List<TargetContext>();

            foreach (Host host in hosts)
            {
                contexts.Add(new TargetContext { Host = host, Manifest = updateScope.GetManifest(host), ApplicationType = updateScope.ApplicationType });
            }

            return new Update(updateScope, contexts);
        }

        public override bool Equals(object obj)
        {
            var other = obj as Update;

            if (other == null)
            {
                return false;
            }

            return Id == other.Id;
        }

        /// <summary>
        /// This method detects which hosts don't have this update and returns them.
        /// </summary>
        /// <param name="updateScope">Scope of the update.</param>
        /// <param name="hosts">The host list.</param>
        /// <returns>The hosts that don't have this update.</returns>
        public ICollection<Host> FindHostsNeedingToProcessManifest(UpdateScope updateScope, ICollection<Host> hosts)
        {
            // Check if the update that is being processed has different or equal manifests.
            if (!UpdateScope.HaveSameManifests(Scope, updateScope))
            {
                // We cannot join the manifests so return all hosts.
                return hosts;
            }

            List<Host> hostsToUpdate = new List<Host>();

            foreach (Host host in hosts)
            {
                Host currentHost = host;
                bool present = UnsuccessfulTargets.Any(context => context.Host.Equals(currentHost));

                // If it was not there we need to retarget it.
                if (!present)
                {
                    hostsToUpdate.Add(currentHost);
                }
            }

            return hostsToUpdate;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public ICollection<Host> GetTargetedHosts()
        {
            return UnsuccessfulTargets.Select(c => c.Host).ToList();
        }

        public void Merge(Update update)
        {
            if (ApplicationType != update.ApplicationType || UpdateType != update.UpdateType)
            {
                throw new InvalidOperationException();
            }

            Scope.Merge(update.Scope);

            List<TargetContext> contexts = new List<TargetContext>(Targets);

            foreach (TargetContext context in update.Targets)
            {
                if (!contexts.Contains(context))
                {
                    contexts.Add(context);
                }
            }

            Targets = contexts;
        }
    }
}
