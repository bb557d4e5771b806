using System;
using System.Collections.Generic;

using Lantedor.Updater.Handlers.Deployer;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Entities;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Handlers.Updaters
{
    /// <summary>
    ///     Defines if the class controls updates of the package installer
    /// </summary>
    internal abstract class HostUpdateController : MarshalByRefObject, IDisposable
    {
        private readonly List<Application> m_postponedApplications;

        /// <summary>
        ///     Initializes a new instance of the HostUpdateController class.
        /// </summary>
        protected HostUpdateController()
        {
            m_postponedApplications = new List<Application>();
        }

        #region Properties
        /// <summary>
        ///     Gets a value indicating whether the object has already been diposed.
        /// </summary>
        public bool Disposed { get; private set; }

        /// <summary>
        ///     Gets the postponed application connections.
        /// </summary>
        /// <value>The postponed application connections.</value>
        public IEnumerable<Application> PostponedApplications
        {
            get { return m_postponedApplications; }
        }
        #endregion

        #region Events
        public event EventHandler<UpgradeStatusChangedEventArgs> UpdateCompleted;
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        ///     Releases unmanaged and managed resources.
        /// </summary>
        /// <param name="disposing">True to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }

            Disposed = true;
        }
        #endregion

        #region Methods
        public void ClearPostponedGreetings()
        {
            m_postponedApplications.Clear();
        }

        /// <summary>
        ///     You have to provide a lifetime service for calls across app domains.
        ///     If lifetime service returns null, then it will live as long as you have the object in memory.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public virtual void PostponeGreetings(Application application, Application[] additionalApplications)
        {
            ClearPostponedGreetings();
            m_postponedApplications.Add(application);
            m_postponedApplications.AddRange(additionalApplications);
        }

        public abstract IAsyncResult BeginRollback(IList<TargetContext> targets, ApplicationType applicationType,
            AsyncCallback asyncCallback,
            object state);

        public abstract IAsyncResult BeginUpdate(Update update, IList<TargetContext> targets, AsyncCallback asyncCallback,
            object state);

        public abstract UpdateResult EndRollback(IAsyncResult asyncResult);
        public abstract UpdateResult EndUpdate(IAsyncResult asyncResult);
        public abstract bool WaitForUpdateCompletion(TimeSpan timeSpan);

        // This is raised if the update is resumed (prompting user for example)
        public event EventHandler<EventArgs> UpdateResumed;

        protected void RaiseUpdateCompleted(UpgradeStatusChangedEventArgs e)
        {
            if (UpdateCompleted != null)
            {
                UpdateCompleted(this, e);
            }
        }

        protected void RaiseUpdateResumed()
        {
            if (UpdateResumed != null)
            {
                UpdateResumed(this, new EventArgs());
            }
        }
        #endregion
    }
}
