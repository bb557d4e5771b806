/*
 * Carries the SharpStatusNotification handed to NotificationReceived listeners;
 * RemoteUpdaterService creates one for each status notification on a thread-pool thread.
 */
#region Using Directives

using Lantedor.Updater.Shared.Messaging.Service;
using System;

#endregion

namespace Lantedor.Updater.Handlers.HostHandlers
{
    /// <summary>
    /// Provides data for the <see cref="M:RemoteUpdaterService.NotificationReceived" /> event.
    /// </summary>
    public sealed class NotificationReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the sharp notification.
        /// </summary>
        public SharpStatusNotification SharpNotification
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationReceivedEventArgs" /> class.
        /// </summary>
        /// <param name="sharpNotification">Notification from mobile sharp.</param>
        public NotificationReceivedEventArgs(SharpStatusNotification sharpNotification)
        {
            // Stored as given, null included; the private setter keeps it fixed for every handler
            // of the event.
            this.SharpNotification = sharpNotification;
        }
    }
}
