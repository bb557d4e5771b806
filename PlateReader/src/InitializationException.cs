using System;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// The exception type thrown when failed to start the service
    /// </summary>
    public class InitializationException : Exception
    {
        /// <summary>
        /// Constructs an exception with the specified inner exception.
        /// </summary>
        public InitializationException(Exception innerException) : base($@"Cannot initialize the application.", innerException)
        {
        }
    }
}
