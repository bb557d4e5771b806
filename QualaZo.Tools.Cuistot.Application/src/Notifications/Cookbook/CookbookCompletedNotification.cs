/*
 * Marks a cookbook as completed by fixing the Completed operation, with the Cookbook entity type
 * inherited.
 */
using QualaZo.Tools.Cuistot.Domain.Notifications;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Cookbook
{
    public class CookbookCompletedNotification : CookbookNotification
    {
        public CookbookCompletedNotification() : base(NotificationOperation.Completed)
        {
        }
    }
}
