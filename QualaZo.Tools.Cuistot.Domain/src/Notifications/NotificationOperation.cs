namespace QualaZo.Tools.Cuistot.Domain.Notifications
{
    /// <summary>
    /// What happened to the entity a notification is about.
    /// </summary>
    public enum NotificationOperation
    {
        Requested,
        Activated,
        Updated,
        Canceled,
        Completed,
        PushInitiated,
        PushProgressed,
        Pushed,
        PushCanceled,
        PullInitiated,
        PullProgressed,
        Pulled,
        PullCanceled
    }
}
