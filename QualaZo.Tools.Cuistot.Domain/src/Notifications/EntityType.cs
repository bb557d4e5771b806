namespace QualaZo.Tools.Cuistot.Domain.Notifications
{
    /// <summary>
    /// The kind of entity a notification is about.
    /// </summary>
    public enum EntityType
    {
        Cookbook,
        Package,
        PackageTransfer
    }
}
