/*
 * Reports a canceled package pull by fixing the PullCanceled operation; the PackageTransfer entity
 * type comes from the base.
 */
using QualaZo.Tools.Cuistot.Domain.Notifications;

namespace QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer
{
    public class PackagePullCanceledNotification : PackageTransferNotification
    {
        public PackagePullCanceledNotification() : base(NotificationOperation.PullCanceled)
        {
        }
    }
}
