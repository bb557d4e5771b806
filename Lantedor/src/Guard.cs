/*
 * Argument and state checks shared by the library.
 */
using System;
using System.Threading;

namespace Lantedor
{
    public static class Guard
    {
        public static void ArgumentNotNull(object argumentValue, string argumentName)
        {
            if (argumentValue == null)
            {
                throw new ArgumentNullException(argumentName);
            }
        }

        public static void NotNull(object argumentValue, string argumentName)
        {
            ArgumentNotNull(argumentValue, argumentName);
        }

        public static void ArgumentNotNullOrEmptyString(string argumentValue, string argumentName)
        {
            ArgumentNotNull(argumentValue, argumentName);
            if (argumentValue.Length == 0)
            {
                throw new ArgumentException("The value must not be empty.", argumentName);
            }
        }

        /// <summary>
        /// Tells whether an exception leaves the process in a state where it must not be caught.
        /// </summary>
        public static bool IsFatalException(Exception exception)
        {
            return exception is OutOfMemoryException
                || exception is StackOverflowException
                || exception is ThreadAbortException
                || exception is AccessViolationException;
        }
    }
}
