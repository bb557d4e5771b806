/*
 * Where the library reports exceptions that no caller can receive (callbacks, background work):
 * they are traced as errors and passed to the Raised handlers.
 */
using System;
using Lantedor.Diagnostics.Logging;

namespace Lantedor
{
    public static class UnhandledException
    {
        private static readonly ILogger s_logger = GlobalLogManager.GetClassLogger(typeof(UnhandledException));

        public static event EventHandler<UnhandledExceptionEventArgs> Raised;

        public static void OnUnhandledException(Exception exception)
        {
            s_logger.TraceError(exception, "Unhandled exception");
            Raised.RaiseWithExceptionHandling(null, new UnhandledExceptionEventArgs(exception, false));
        }

        public static void TryCatch(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex) when (!Guard.IsFatalException(ex))
            {
                OnUnhandledException(ex);
            }
        }
    }
}
