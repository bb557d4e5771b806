/*
 * Reports a finished package pull with the Pulled operation, carrying the local URI where the
 * package now is.
 */
using QualaZo.Tools.Cuistot.Domain.Notifications;

namespace QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer
{
    public class PackagePulledNotification : PackageTransferNotification
    {
        public PackagePulledNotification() : base(NotificationOperation.Pulled)
        {
        }

        public string LocalUri { get; set; }
    }
}
