using System;
using System.Threading;


namespace Lantedor
{
    /// <summary>
    /// Provides extensions methods for working with the <see cref="System.Threading.SynchronizationContext"/> object.
    /// </summary>
    public static class AsyncCallbackExtensions
    {
        /// <summary>
        /// Synchronizes the specified callback with the current synchronization context in use by the client, if any.
        /// </summary>
        /// <param name="callback">The callback.</param>
        /// <returns>a new callback that must be used in place of the original one</returns>
        /// <remarks>
        /// <para>Sometimes, it is not desirable to have a callback run on the BeginXXX() thread, for example when the caller uses
        /// Winform objects or anything else that must be handled inside the UI thread. Synchronizing the callback will make
        /// WCF post the callback on the client side synchronization context which means it will run on the UI thread if
        /// SynchronizationContext.Current is not null and it's implementation is linked to an UI thread.
        /// </para>
        /// <para>
        ///  WPF always sets a synchronization context on the window thread, forms does not.
        /// </para>
        /// </remarks>
        public static AsyncCallback Synchronize(this AsyncCallback callback)
        {
            // Get the current thread synchronization context.
            SynchronizationContext context = SynchronizationContext.Current;
            if (context == null)
            {
                // No synchronization context, return original callback
                return callback;
            }
            else
            {
                return delegate(IAsyncResult asyncResult)
                {
                    context.Post(delegate(object state) { callback((IAsyncResult)state); }, asyncResult);
                };
            }
        }
    }
}
