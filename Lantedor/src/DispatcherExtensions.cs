using System.Windows.Threading;

namespace Lantedor
{
    /// <summary>
    /// Extension methods for the Dispatcher class
    /// </summary>
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Calls an action on the dispatcher's UI thread without blocking the execution of the caller
        /// </summary>
        /// <param name="dispatcher">Dispatcher to be used for invoke</param>
        /// <param name="func">Action to perform</param>
        public static void SafeBeginInvoke(this Dispatcher dispatcher, System.Action func)
        {
            if (dispatcher.CheckAccess()) func();
            else dispatcher.BeginInvoke(func);
        }

        /// <summary>
        /// Calls an action on the dispatcher's UI thread while blocking the execution of the caller
        /// </summary>
        /// <param name="dispatcher">Dispatcher to be used for invoke</param>
        /// <param name="func">Invokes a specified delegate synchronously on the thread that the dispatcher is associated with.</param>
        public static void SafeInvoke(this Dispatcher dispatcher, System.Action func)
        {
            if (dispatcher.CheckAccess()) func();
            else dispatcher.Invoke(func);
        }
    }
}
