/*
 * Reports a successful package run identified by PackageExecutionId; entity type and operation
 * come from the PackageNotification base, as this parameterless constructor sets nothing itself.
 */
using QualaZo.Tools.Cuistot.Domain.Infrastructure;
using QualaZo.Tools.Cuistot.Domain.Notifications;
using QualaZo.Tools.Cuistot.Domain.ValueObjects;
using System;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Package
{
    public class PackageSucceededNotification : PackageNotification
    {
        public PackageSucceededNotification()
        {
        }

        public Guid PackageExecutionId { get; set; }
    }
}
