namespace Lantedor.LicensePlateManagement.Protocol.Common.Models.Types
{
    /// <summary>
    ///     Contains the notification types which can be sent to the vits.
    /// </summary>
    public enum NotificationType
    {
        /// <summary>
        ///     Notification to indicate that the updated GPS coordinates needs to be sent.
        /// </summary>
        GpsCoordinatesUpdated = 1,

        /// <summary>
        ///     Notification to indicate that the updated server information needs to be sent.
        /// </summary>
        ServerInformationUpdated = 2,

        /// <summary>
        ///     Notification to indicate that the device needs to re-register.
        /// </summary>
        ReregisterRequired = 3,

        /// <summary>
        ///     Notification to indicate that the watch items have changed.
        /// </summary>
        WatchItemsChanged = 4,

        /// <summary>
        ///     Notification to request a specific command to trigger image capture.
        /// </summary>
        TriggerRead = 5
    }
}
