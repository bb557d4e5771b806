/*
 * Delegates for trace-text events and for handing over a DeadCodeLogger instance.
 */
using System;

namespace Lantedor.Diagnostics.DeadCodeDebug
{
    public delegate void LoggerEventHandler (String message); 
    public delegate void TLoggerCollectionEventHandler (DeadCodeLogger objDeadCodeLogger);
}
