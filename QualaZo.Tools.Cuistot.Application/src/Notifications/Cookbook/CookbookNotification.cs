/*
 * Base for cookbook notifications that fixes the entity type to Cookbook, so subclasses choose
 * only the operation they report.
 */
using QualaZo.Tools.Cuistot.Domain.Infrastructure;
using QualaZo.Tools.Cuistot.Domain.Notifications;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Cookbook
{
    public abstract class CookbookNotification : BaseNotification
    {
        protected CookbookNotification(NotificationOperation operation) : base(EntityType.Cookbook, operation)
        {
        }
    }
}
