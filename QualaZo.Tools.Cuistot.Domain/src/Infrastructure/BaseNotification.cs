/*
 * Base for MediatR notifications; it carries the identifier of the affected entity and the UTC
 * time at which the event was stamped.
 */
using System;

using MediatR;

namespace QualaZo.Tools.Cuistot.Domain.Infrastructure
{
    public abstract class BaseNotification : INotification
    {
        protected BaseNotification()
        {
        }

        protected BaseNotification(Notifications.EntityType entityType, Notifications.NotificationOperation operation)
        {
            EntityType = entityType;
            Operation = operation;
        }

        #region Properties

        public Guid EntityId { get; set; }

        public DateTimeOffset TimeStampUtc { get; set; }

        public Notifications.EntityType EntityType { get; }

        public Notifications.NotificationOperation Operation { get; }
        #endregion Properties
    }
}
