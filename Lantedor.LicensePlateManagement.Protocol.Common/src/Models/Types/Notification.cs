using System;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Models.Types
{
    /// <summary>
    /// Notification class.
    /// This class will be used to notify the unit on any changes occured in between the 
    /// keep alive cycles.
    /// </summary>
    public class Notification
    {
        public Guid NotificationId { get; set; }

        public NotificationType NotificationType { get; set; }

        public string NotificationContent { get; set; }
    }
}
