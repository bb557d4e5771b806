namespace QualaZo.Tools.Cuistot.Application.Notifications.Package
{
    /// <summary>
    /// Notification that notifies that a scope has started and that Vectors can have distinct values for this scope.
    /// </summary>
    public class PackageInstructionExecutionVectorEnteredScopeNotification : PackageInstructionExecutionVectorScopeNotification
    {
    }
}
