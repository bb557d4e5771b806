using System;
using System.Collections.Generic;
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Entities;

namespace Lantedor.Updater.Handlers.Updaters
{
    public interface IUpdater : IDisposable
    {
        Result Update(TargetContext target, object state = null);

        UpdateResult Update(Update update, IList<TargetContext> targets, object state = null);

        Result Rollback(TargetContext target);

        UpdateResult Rollback(IList<TargetContext> targets);

        bool IsLocalUpgradeOngoing { get; }

        void FindExistingUpgrade();

        void HandleApplicationReconnection(Application application);
    }
}
