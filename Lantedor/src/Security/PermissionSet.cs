/*
 * Looks up a permission set by name on each code-access policy level and intersects every match,
 * so the result grants only what all levels that define the name allow. If no level defines it, or
 * the matches share nothing, an empty set comes back.
 */
using System.Collections;
using System.Security;
using System.Security.Permissions;
using System.Security.Policy;

namespace Lantedor.Security
{
    public class PermissionSet
    {
        /// <summary>
        /// This method tries to find the named permission set based on the policy hierarchy.
        /// </summary>
        public static System.Security.PermissionSet GetNamedPermissionSet(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new System.ArgumentException("Cannot search for a permission set without a name", "name");
            }

            bool wasFound = false;
            // Starting from Unrestricted makes the first intersection return the first match
            // unchanged.
            System.Security.PermissionSet set = new System.Security.PermissionSet(PermissionState.Unrestricted);
            IEnumerator hierarchy = SecurityManager.PolicyHierarchy();

            while (hierarchy.MoveNext())
            {
                // This hierarchy is based on code-access policy.
                PolicyLevel level = hierarchy.Current as PolicyLevel;
                System.Security.PermissionSet found = level.GetNamedPermissionSet(name);
                if (found != null)
                {
                    wasFound = true;
                    set = set.Intersect(found);
                    // A null intersection leaves nothing to narrow, so the remaining levels are
                    // skipped.
                    if (set == null)
                    {
                        break;
                    }
                }
            }

            if (set == null || !wasFound)
            {
                set = new System.Security.PermissionSet(PermissionState.None);
            }
            else
            {
                // Wrapping the result keeps the looked-up name on it.
                set = new NamedPermissionSet(name, set);
            }

            return set;
        }
    }
}
