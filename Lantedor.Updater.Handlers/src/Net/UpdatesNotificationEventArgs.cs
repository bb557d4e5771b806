/*
 * Carries one received update notification message as event data for listeners.
 */
using System;
using Lantedor.Updater.Shared.Messaging.Provider;

namespace Lantedor.Updater.Handlers.Net
{
    public sealed class UpdatesNotificationEventArgs : EventArgs
    {
        /// <summary>
        /// Set only by the constructor, which stores the message as given, null included.
        /// </summary>
        public UpdateNotificationMessage Message { get; private set; }

        public UpdatesNotificationEventArgs(UpdateNotificationMessage message)
        {
            Message = message;
        }
    }
}
