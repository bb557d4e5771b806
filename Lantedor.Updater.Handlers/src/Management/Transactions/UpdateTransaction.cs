using System;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Handlers.Management.Transactions
{
    [Serializable]
    public class UpdateTransaction : Transaction
    {
    }
}
