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
        Failed
    }
}
