/*
 * Provides the common base for command-and-control objects that expose Restart, Shutdown and
 * reconnection handling, plus a factory that picks the concrete type from the application's
 * settings. Subclasses implement the abstract members and may override GetUserToken, whose default
 * result is IntPtr.Zero. Disposal only records that it has happened.
 */
using System;

using Lantedor.Updater.Shared;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Configuration;

namespace Lantedor.Updater.Handlers.Diagnostics
{
    /// <summary>
    ///     Describes the base class of commands
    /// </summary>
    internal abstract class CommandAndControlBase : IDisposable
    {
        #region Constructors
        protected CommandAndControlBase()
        {
            // Each construction rereads the three timeouts from configuration into static fields,
            // so every instance shares the values read by the most recently constructed one.
            m_applicationExitTimeout = UpdaterServiceConfiguration.ReadExitApplicationTimeout();
            m_greetingsTimeout = UpdaterServiceConfiguration.ReadGreetingsTimeout();
            m_sanityTimeout = UpdaterServiceConfiguration.ReadSanityTimeout();
        }
        #endregion

        protected static TimeSpan m_applicationExitTimeout;
        protected static TimeSpan m_greetingsTimeout;

        protected static TimeSpan m_sanityTimeout;

        #region Properties
        /// <summary>
        ///     Gets a value indicating whether the object has already been diposed.
        /// </summary>
        public bool Disposed { get; private set; }
        #endregion

        public static CommandAndControlBase New(Application application,
            IApplicationService applicationService, ProgressReport progressReport)
        {
            // Applications with RunAsService set get the service variant, which receives only the
            // progress report; all others get the application variant, which receives only the
            // application service.
            if (application.RunAsService)
            {
                return new ServiceCommandAndControl(progressReport);
            }

            return new ApplicationCommandAndControl(applicationService);
        }

        #region Methods
        public void Dispose()
        {
            Dispose(true);
        }

        public abstract void HandleApplicationReconnection(Application application);

        public abstract Result Restart(Application application, Manifest manifest, IntPtr userToken);
        public abstract Result Shutdown(Application application, Manifest manifest);

        public virtual IntPtr GetUserToken(Application application)
        {
            return IntPtr.Zero;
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

            // Later calls return at the check above, so this runs once.
            Disposed = true;
        }
        #endregion
    }
}
