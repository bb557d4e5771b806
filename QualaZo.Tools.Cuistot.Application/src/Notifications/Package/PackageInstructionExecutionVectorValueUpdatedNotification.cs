namespace QualaZo.Tools.Cuistot.Application.Notifications.Package
{
    /// <summary>
    /// Notification that notifies that there was a change to a Vector value.
    /// </summary>
    public class PackageInstructionExecutionVectorValueUpdatedNotification : PackageInstructionExecutionVectorValueNotification
    {
        /// <summary>
        /// Gets the new value of the Vector.
        /// </summary>
        public string Value { get; set; }
    }
}
