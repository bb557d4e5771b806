/*
 * Reports a canceled package push by fixing the PushCanceled operation; the PackageTransfer entity
 * type comes from the base.
 */
using QualaZo.Tools.Cuistot.Domain.Notifications;

namespace QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer
{
    public class PackagePushCanceledNotification : PackageTransferNotification
    {
        public PackagePushCanceledNotification() : base(NotificationOperation.PushCanceled)
        {
        }
    }
}
