/*
 * Lists the states of one recipe run, from pending through running to success or failure.
 */
namespace QualaZo.Tools.Cuistot.Domain.Enumerations
{
    public enum ExecutionStatus
    {
        Pending,
        Running,
        Succeeded,
        Failed,
        Skipped,
        Paused,
        Terminated,
        Success = Succeeded
    }
}
