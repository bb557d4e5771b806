namespace Lantedor.Updater.Handlers.Management.Transactions
{
    using System;

    /// <summary>
    /// This class encapsulates and collects data from the synchronization.
    /// </summary>
    [Serializable]
    public sealed class SynchronizationTransaction : Transaction
    {
    }
}
