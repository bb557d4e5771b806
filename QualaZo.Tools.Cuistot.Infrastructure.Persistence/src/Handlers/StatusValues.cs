/*
 * The status values the persistence handlers write to the integer Status columns. Each takes its
 * number from the domain enumerations (PackageStatus, TransferStatus, ExecutionStatus), so every
 * writer and reader of a column uses one order.
 */
using Enums = QualaZo.Tools.Cuistot.Domain.Enumerations;

namespace QualaZo.Tools.Cuistot.Infrastructure.Persistence.Handlers
{
    public enum EPackageStatus
    {
        Transferring = Enums.PackageStatus.Transferring,
        Available = Enums.PackageStatus.AwaitingExecution,
        Installed = Enums.PackageStatus.Succeeded,
        // A package whose transfer failed or was canceled.
        Failed = Enums.PackageStatus.FailedPull
    }

    public enum EPackageTransferStatus
    {
        InProgress = Enums.TransferStatus.Active,
        Complete = Enums.TransferStatus.Succeeded,
        Cancelled = Enums.TransferStatus.Failed
    }

    public enum EPackageExecutionStatus
    {
        Complete = Enums.ExecutionStatus.Succeeded
    }

    public static class PackageStatus
    {
        public const int Executing = (int)Enums.PackageStatus.Executing;
        public const int Skipped = (int)Enums.PackageStatus.Skipped;
        public const int Failed = (int)Enums.PackageStatus.Failed;
    }

    public static class PackageExecutionStatus
    {
        public const int Executing = (int)Enums.ExecutionStatus.Running;
        public const int Failed = (int)Enums.ExecutionStatus.Failed;
    }
}
