/*
 * Groups several notifications into one list so they travel as a single object.
 */
using System.Collections.Generic;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Models.Types
{
    /// <summary>
    /// Notification Info class.
    /// </summary>
    public class NotificationInfo
    {
        public List<Notification> Notifications { get; set; }
    }
}
