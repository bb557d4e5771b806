/*
 * The asynchronous result of a host update controller's update or rollback.
 */
using System;
using Lantedor.Updater.Shared.Threading;

namespace Lantedor.Updater.Handlers.Updaters
{
    internal sealed class UpdateControllerAsyncResult : AsyncResult
    {
        public UpdateControllerAsyncResult(AsyncCallback callback, object state) : base(callback, state)
        {
        }

        public UpdateResult Result { get; set; }
    }
}
