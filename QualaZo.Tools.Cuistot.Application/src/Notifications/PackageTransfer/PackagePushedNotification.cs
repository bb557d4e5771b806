/*
 * Reports a finished package push with the Pushed operation, carrying the local URI of the pushed
 * package.
 */
using QualaZo.Tools.Cuistot.Domain.Notifications;

namespace QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer
{
    public class PackagePushedNotification : PackageTransferNotification
    {
        public PackagePushedNotification() : base(NotificationOperation.Pushed)
        {
        }

        public string LocalUri { get; set; }
    }
}
