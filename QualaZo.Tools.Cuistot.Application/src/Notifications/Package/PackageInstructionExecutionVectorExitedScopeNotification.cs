namespace QualaZo.Tools.Cuistot.Application.Notifications.Package
{
    /// <summary>
    /// Notification that notifies that a scope has completed and that Vectors can no longer have distinct values for this scope.
    /// </summary>
    public class PackageInstructionExecutionVectorExitedScopeNotification : PackageInstructionExecutionVectorScopeNotification
    {
    }
}
