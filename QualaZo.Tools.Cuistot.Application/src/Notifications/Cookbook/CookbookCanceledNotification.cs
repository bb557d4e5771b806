/*
 * Marks a cookbook as canceled by fixing the Canceled operation, with the Cookbook entity type
 * inherited.
 */
using QualaZo.Tools.Cuistot.Domain.Notifications;

namespace QualaZo.Tools.Cuistot.Application.Notifications.Cookbook
{
    public class CookbookCanceledNotification : CookbookNotification
    {
        public CookbookCanceledNotification() : base(NotificationOperation.Canceled)
        {
        }
    }
}
