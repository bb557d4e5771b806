/*
 * Reports pull progress with the PullProgressed operation; NewPercentage carries the new value,
 * with no range enforced by this class.
 */
using QualaZo.Tools.Cuistot.Domain.Notifications;

namespace QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer
{
    public class PackagePullProgressedNotification : PackageTransferNotification
    {
        public PackagePullProgressedNotification() : base(NotificationOperation.PullProgressed)
        {
        }

        public double NewPercentage { get; set; }
    }
}
