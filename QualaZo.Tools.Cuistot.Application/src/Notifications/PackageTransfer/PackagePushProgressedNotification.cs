/*
 * Reports push progress with the PushProgressed operation; NewPercentage carries the new value,
 * with no range enforced by this class.
 */
using QualaZo.Tools.Cuistot.Domain.Notifications;

namespace QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer
{
    public class PackagePushProgressedNotification : PackageTransferNotification
    {
        public PackagePushProgressedNotification() : base(NotificationOperation.PushProgressed)
        {
        }

        public double NewPercentage { get; set; }
    }
}
