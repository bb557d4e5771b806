/*
 * Creates a new application domain with the current domain's base directory and evidence, and
 * copies over the debugger object kept in the current domain's data under the same key.
 */
using System;

namespace Lantedor.AppDomainUtils
{
    using System.Diagnostics.CodeAnalysis;
    using System.Security;
    using System.Security.Permissions;

    using Diagnostics.DeadCodeDebug;

    public static class AppDomainHelper
    {
        public static AppDomain CreateDomain( string friendlyName)
        {
            var objState = new AppDomainSetup {ApplicationBase = AppDomain.CurrentDomain.BaseDirectory};
            var newDomain = AppDomain.CreateDomain(friendlyName, AppDomain.CurrentDomain.Evidence, objState);

            // The 'as' cast gives null when the slot is empty or holds another type, and then
            // nothing is copied.
            var debugger = AppDomain.CurrentDomain.GetData("IDebuggerName") as IDebugger;

            if (debugger != null)
            {
                newDomain.SetData("IDebuggerName", debugger);
                return newDomain;
            }

            return newDomain;
        }        
    }
}
