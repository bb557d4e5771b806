/*
 * Lists the stages of one package in a cookbook, from pending through transfer and execution to
 * skipped, succeeded or failed.
 */
namespace QualaZo.Tools.Cuistot.Domain.Enumerations
{
    public enum PackageStatus
    {
        Pending,
        AwaitingTransfer,
        Transferring,
        AwaitingExecution,
        Executing,
        Skipped,
        Succeeded,
        Failed,
        // A failed transfer: after every success state, as the schedule service's ">=" tests expect.
        FailedPull,
        // Other names of the same states (one integer column holds them all).
        Loaded = AwaitingTransfer,
        Pulled = Transferring,
        Ready = AwaitingExecution,
        Download_Completed = AwaitingExecution,
        Execution_Scheduled = AwaitingExecution,
        Executed = Succeeded,
        Completed = Succeeded
    }
}
