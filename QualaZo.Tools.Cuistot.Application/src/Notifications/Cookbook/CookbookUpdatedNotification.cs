/*
 * Reports a cookbook update with the Updated operation, deriving from BaseNotification directly
 * and carrying nothing beyond the base fields.
 */
using QualaZo.Tools.Cuistot.Domain.Infrastructure;
using QualaZo.Tools.Cuistot.Domain.Notifications;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Cookbook
{
    public class CookbookUpdatedNotification : BaseNotification
    {
        public CookbookUpdatedNotification() : base(EntityType.Cookbook, NotificationOperation.Updated)
        {
        }
    }
}
