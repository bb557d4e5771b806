using System;
using System.Collections.Generic;

namespace Lantedor.Diagnostics.Logging.Core
{
    /// <summary>
    /// Supports debuggable methods invocation.
    /// </summary>
    public interface IDebuggableLogger
    {
        /// <summary>
        /// Returns a list of all debug methods available to the logger.
        /// </summary>
        List<CommandMethodInfo> GetDebugMethods(bool secureContext, String loggerName);
        /// <summary>
        /// Invokes a debug method.
        /// </summary>
        string InvokeDebugMethod(string debugMethodName, params object[] args);
        /// <summary>
        /// Invokes a debug method.
        /// </summary>
        string InvokeDebugMethod(string debugMethodName, bool secureContext, params object[] args);
    }
}
