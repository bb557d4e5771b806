/*
 * Reports a requested cookbook with the Requested operation, carrying a description and the
 * scheduled download and execution times as settable properties filled in by the publisher.
 */
using QualaZo.Tools.Cuistot.Domain.Notifications;
using System;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Cookbook
{
    public class CookbookRequestedNotification : CookbookNotification
    {
        public CookbookRequestedNotification() : base(NotificationOperation.Requested)
        {
        }

        public string Description { get; set; }
        public DateTimeOffset ScheduledDownloadTimeUtc { get; set; }
        public DateTimeOffset ScheduledExecutionTimeUtc { get; set; }
    }
}
