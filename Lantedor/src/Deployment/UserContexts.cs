/*
 * All equals 7, the OR of the first three; AllUserManaged (8) lies outside All.
 */
using System;

namespace Lantedor.Deployment
{
    [Flags]
    public enum UserContexts
    {
        None = 0,
        UserManaged = 1,
        UserUnmanaged = 2,
        Machine = 4,
        All = UserManaged | UserUnmanaged | Machine,
        AllUserManaged = 8
    }
}
