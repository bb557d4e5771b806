/*
 * Remotable callback that copies an application's version once, at construction, and exposes it
 * read-only; since it derives from MarshalByRefObject, remote callers reach this instance by
 * reference.
 */
using System;

using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Runtime;

namespace Lantedor.Updater
{
    [Serializable]
    public sealed class UpdaterCallbackImpl : MarshalByRefObject, IUpdaterCallback
    {
        #region Properties

        public string Version { get; private set; }

        #endregion

        #region Constructors

        public UpdaterCallbackImpl(Application updaterServiceApplication)
        {
            Version = updaterServiceApplication.Version;
        }

        #endregion

        #region Methods

        #region Overrides of MarshalByRefObject

        /// <summary>
        /// Returning null gives the remoted object an unlimited lease, so the remoting runtime
        /// never disconnects it for inactivity.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #endregion

        #endregion
    }
}
