/*
 * Event data holding one provider status notification, set in the constructor and read-only
 * afterwards.
 */
using System;
using Lantedor.Updater.Shared.Messaging.Provider;

namespace Lantedor.Updater.Handlers.Net
{
    public sealed class StatusNotificationReceivedEventArgs : EventArgs
    {
        public StatusNotificationReceivedEventArgs(ProviderStatusNotification notification)
        {
            Notification = notification;
        }

        public ProviderStatusNotification Notification { get; private set; }
    }
}
