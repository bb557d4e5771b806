/*
 * Outcome of synchronizing one host. It starts out as Succeeded with an Undefined failure, and
 * equality and hashing use only the Host, so two results for the same host count as equal.
 */
using Lantedor.Updater.Shared.Communication.DataContracts;
using Lantedor.Updater.Shared.Enumerations;

namespace Lantedor.Updater.Handlers.Management.Manifests.Synchronization
{
    internal sealed class SynchronizationResult
    {
        public SynchronizationResult(Host host)
        {
            Host = host;
            // A new result reads as successful until a caller sets Succeeded to false.
            Succeeded = true;
            Failure = Failure.Undefined;
        }

        public Host Host { get; private set; }
        public bool Succeeded { get; set; }
        public Failure Failure { get; set; }

        public override bool Equals(object obj)
        {
            var that = obj as SynchronizationResult;
            // Succeeded and Failure are ignored here; only the Host is compared.
            return that != null
                && Host.Equals(that.Host);
        }

        public override int GetHashCode()
        {
            return Host.GetHashCode();
        }
    }
}
