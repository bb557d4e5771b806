/*
 * Reports the start of a package push with the PushInitiated operation, carrying the package id,
 * original file name, a temporary URI and the expected size as a long.
 */
using QualaZo.Tools.Cuistot.Domain.Notifications;
using System;

namespace QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer
{
    public class PackagePushInitiatedNotification : PackageTransferNotification
    {
        public PackagePushInitiatedNotification() : base(NotificationOperation.PushInitiated)
        {
        }

        public string OriginalFileName { get; set; }

        public Guid PackageId { get; set; }

        public string TemporaryUri { get; set; }
        public long ExpectedSize { get; set; }
    }
}
