/*
 * Reports the start of a package pull with the PullInitiated operation, carrying the package id, a
 * temporary URI and the original file name.
 */
using QualaZo.Tools.Cuistot.Domain.Notifications;
using System;

namespace QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer
{
    public class PackagePullInitiatedNotification : PackageTransferNotification
    {
        public PackagePullInitiatedNotification() : base(NotificationOperation.PullInitiated)
        {
        }

        public string TemporaryUri { get; set; }

        public Guid PackageId { get; set; }

        public string OriginalFileName { get; set; }
    }
}
