/*
 * Marks a cookbook as activated by fixing the Activated operation, with the Cookbook entity type
 * inherited.
 */
using QualaZo.Tools.Cuistot.Domain.Notifications;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Cookbook
{
    public class CookbookActivatedNotification : CookbookNotification
    {
        public CookbookActivatedNotification() : base(NotificationOperation.Activated)
        {
        }
    }
}
