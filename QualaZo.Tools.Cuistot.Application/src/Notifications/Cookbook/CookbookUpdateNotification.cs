/*
 * Reports a cookbook update with the Updated operation, like CookbookUpdatedNotification, but also
 * carries the scheduled download and execution times; it derives from BaseNotification directly.
 */
using QualaZo.Tools.Cuistot.Domain.Infrastructure;
using QualaZo.Tools.Cuistot.Domain.Notifications;
using System;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Cookbook
{
    public class CookbookUpdateNotification : BaseNotification
    {
        public CookbookUpdateNotification() : base(EntityType.Cookbook, NotificationOperation.Updated)
        {
        }

        public DateTimeOffset ScheduledDownloadTimeUtc { get; set; }
        public DateTimeOffset ScheduledExecutionTimeUtc { get; set; }
    }
}
