using System;

namespace Lantedor.Network.NetworkCapture
{
    /// <summary>
    /// WinPcap base exception.
    /// </summary>
    public class WinPcapException : Exception
    {
        /// <summary>
        /// Gets the reason of the exception.
        /// </summary>
        public string Reason { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">Error message.</param>
        public WinPcapException(string message) : this(message, string.Empty) { }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="reason">Failure reason.</param>
        public WinPcapException(string message, string reason) : base(message) { Reason = reason; }

        public override string ToString() { return base.ToString() + System.Environment.NewLine + "Reason: " + this.Reason; }
    }
}
