using System;

namespace Lantedor.Communication.Security.Cryptography
{
    public sealed class ProviderInitializationEventArgs : EventArgs
    {
        /// <summary>
        /// The exception thrown during resource acquiring.
        /// </summary>
        public Exception ExceptionThrown { get; private set; }

        /// <summary>
        /// Indicates if the aquiring succeeded.
        /// </summary>
        public bool Succeeded { get; private set; }

        private ProviderInitializationEventArgs(bool succeeded, Exception thrownException)
        {
            Succeeded = succeeded;
            ExceptionThrown = thrownException;
        }

        /// <summary>
        /// Builds a failure initialization.
        /// </summary>
        public static ProviderInitializationEventArgs BuildFailedInitialization(Exception thrownException)
        {
            return new ProviderInitializationEventArgs(false, thrownException);
        }

        /// <summary>
        /// Builds a successful initialization.
        /// </summary>
        public static ProviderInitializationEventArgs BuildSucceededInitialization()
        {
            return new ProviderInitializationEventArgs(true, null);
        }
    }
}
