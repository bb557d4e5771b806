/*
 * Lists the stages of a cookbook, from pending through waiting, transfer and execution to its
 * three end states.
 */
namespace QualaZo.Tools.Cuistot.Domain.Enumerations
{
    public enum CookbookStatus
    {
        Pending,
        WaitingForBinariesSchedule,
        GettingBinaries,
        WaitingForExecutionSchedule,
        Executing,
        Succeeded,
        Failed,
        Canceled
    }
}
