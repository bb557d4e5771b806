/*
 * The outcome of an update (or rollback) over its targets: each target carries its own Result.
 */
using System.Collections.Generic;
using System.Linq;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Handlers.Updaters
{
    public sealed class UpdateResult
    {
        public UpdateResult()
        {
            Targets = new List<TargetContext>();
        }

        public IList<TargetContext> Targets { get; set; }

        public Update Update { get; set; }

        public Result GetResult(TargetContext target)
        {
            var found = Targets.FirstOrDefault(t => t.Equals(target)) ?? target;
            return found.Result;
        }

        /// <summary>Every target has a successful result.</summary>
        public bool IsCompleteSuccess()
        {
            return Targets.All(t => t.Result != null && t.Result.Succeeded);
        }

        /// <summary>Takes the other result's targets (their results replace those of the same targets).</summary>
        public void Merge(UpdateResult other)
        {
            if (other == null)
            {
                return;
            }

            foreach (var target in other.Targets)
            {
                SetResult(target, target.Result);
            }
        }

        public void SetResult(TargetContext target, Result result)
        {
            var found = Targets.FirstOrDefault(t => t.Equals(target));
            if (found == null)
            {
                found = target;
                Targets.Add(found);
            }

            found.Result = result;
        }
    }
}
