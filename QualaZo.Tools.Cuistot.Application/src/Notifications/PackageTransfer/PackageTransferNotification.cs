/*
 * Base for package transfer notifications that fixes the PackageTransfer entity type; implementing
 * MediatR's IRequest lets subclasses be sent to one handler as well as published.
 */
using QualaZo.Tools.Cuistot.Domain.Infrastructure;
using QualaZo.Tools.Cuistot.Domain.Notifications;
using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Notifications.PackageTransfer
{
    public abstract class PackageTransferNotification : BaseNotification, IRequest
    {
        protected PackageTransferNotification(NotificationOperation operation)
            : base(EntityType.PackageTransfer, operation)
        {
        }
    }
}
