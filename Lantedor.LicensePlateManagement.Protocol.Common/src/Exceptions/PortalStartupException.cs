/*
 * Exception type that hands a message and its underlying cause to the base Exception.
 */
using System;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Exceptions
{
    [Serializable]
    public class PortalStartupException : Exception
    {
        /// <summary>
        /// The only constructor, so callers always supply both arguments.
        /// </summary>
        public PortalStartupException(string message, Exception innerException)
            : base(message, innerException)
        { }
    }
}
