/*
 * The updates a host handler knows of (one per update scope), found again by scope or by context
 * id. A discarded update (done, or given up) is marked so: it is no longer pending (Updates, by
 * context id) but its scope stays known, so that the same scope is not processed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Handlers.Services
{
    internal sealed class UpdateStore
    {
        private readonly List<Update> m_updates = new List<Update>();

        public IEnumerable<Update> Updates
        {
            get { return m_updates.Where(u => !u.Discarded).ToList(); }
        }

        public void Clear()
        {
            m_updates.Clear();
        }

        public void Discard(Guid updateId)
        {
            var update = GetUpdateByContextId(updateId);
            if (update != null)
            {
                update.Discarded = true;
            }
        }

        public Update GetUpdate(UpdateScope updateScope)
        {
            return m_updates.FirstOrDefault(u => UpdateScope.HaveSameManifests(u.Scope, updateScope));
        }

        public Update GetUpdateByContextId(Guid updateId)
        {
            return m_updates.FirstOrDefault(u => !u.Discarded && u.Id == updateId);
        }

        /// <summary>An update for the same scope is merged into the one already known.</summary>
        public void SaveUpdate(Update update)
        {
            var known = GetUpdate(update.Scope);
            if (known != null && !known.Discarded)
            {
                known.Merge(update);
                return;
            }

            m_updates.Add(update);
        }
    }
}
