/*
 * Decides whether two Host instances are equal by comparing their runtime type, the members of
 * AllHosts and HaveApplicationsChanged; hashing defers to Host.GetHashCode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Updater.Shared.Communication.DataContracts;

namespace Lantedor.Updater.Shared.Communication
{
    public sealed class HostEqualityComparer : IEqualityComparer<Host>
    {
        public bool Equals(Host x, Host y)
        {
            if (x == null && y == null)
                return true;

            if (x == null || y == null)
                return false;

            if (x.GetType() != y.GetType())
                return false;

            // The counts must match, and then each host of x needs an Equals match in y. Matching
            // is by membership, so a host repeated in x can match the same host in y more than
            // once.
            if (x.AllHosts.Count() != y.AllHosts.Count())
                return false;

            foreach (var xhost in x.AllHosts)
            {
                var yHost = y.AllHosts.FirstOrDefault(h => h.Equals(xhost));
                if (yHost == null)
                    return false;

                // This check sits inside the loop, so it never runs when AllHosts is empty: two
                // empty hosts of the same type compare equal without their applications being
                // checked.
                if (x.HaveApplicationsChanged(y))
                    return false;
            }
            return true;
        }

        public int GetHashCode(Host obj)
        {
            return obj.GetHashCode();
        }
    }
}
