using System;
using System.Collections.Generic;
using System.Text;

namespace Lantedor.Diagnostics.Performance
{
    /// <summary>
    /// Exception that can be thrown by PerformanceCounterCategoryWrapper's functions.
    /// </summary>
    public class PerformanceCounterCategoryWrapperException : Exception
    {
        /// <summary>
        /// Exceptions at the origin of this performance counter category wrapper exception.
        /// </summary>
        public IEnumerable<Exception> Exceptions { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">Error message.</param>
        /// <param name="exceptions">Multiple exceptions raised releative to performance counter category initialization.</param>
        public PerformanceCounterCategoryWrapperException(string message, IEnumerable<Exception> exceptions)
            : base(message, null)
        {
            Exceptions = exceptions;
        }

        /// <summary>
        /// If must display the exception's string.
        /// </summary>
        /// <returns>String of the exception.</returns>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            builder.AppendLine(Message);
            builder.AppendLine();

            foreach (var exception in Exceptions)
            {
                builder.AppendLine(exception.ToString());
                builder.AppendLine();
            }

            return builder.ToString();
        }
    }
}
