/*
 * Reports a package update, passing the Package entity type and the Updated operation straight to
 * BaseNotification, with no extra data.
 */
using QualaZo.Tools.Cuistot.Domain.Infrastructure;
using QualaZo.Tools.Cuistot.Domain.Notifications;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Package
{
    public class PackageUpdatedNotification : BaseNotification
    {
        public PackageUpdatedNotification() : base(EntityType.Package, NotificationOperation.Updated)
        {
        }
    }
}
