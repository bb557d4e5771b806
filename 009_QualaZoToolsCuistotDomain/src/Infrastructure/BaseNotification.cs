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
        #region Properties

        public Guid EntityId { get; set; }

        public DateTimeOffset TimeStampUtc { get; set; }
        #endregion Properties
    }
}
