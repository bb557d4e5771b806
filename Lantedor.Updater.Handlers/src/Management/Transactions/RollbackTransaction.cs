/*
 * The exchange of a rollback request with a remote updater service and its response.
 */
using System;

namespace Lantedor.Updater.Handlers.Management.Transactions
{
    [Serializable]
    public sealed class RollbackTransaction : Transaction
    {
    }
}
