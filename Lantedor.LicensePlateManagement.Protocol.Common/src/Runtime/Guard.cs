using System;
using System.Collections.Generic;
using System.Linq;

namespace Lantedor.LicensePlateManagement.Protocol.Common.Runtime
{
    /// <summary>
    /// Provides common checks on the method arguments
    /// </summary>
    public static class Guard
    {
        /// <summary>
        ///  Check to ensure that inst is non empty guid, throws exception otherwise
        /// </summary>
        /// <param name="inst"> instance to check</param>
        /// <param name="instName"> instance name to use for the exception</param>
        /// <exception cref="ArgumentNullException">When argument is empty</exception>
        public static void CheckForEmptyGuid(Guid inst, string instName)
        {
            if (Guid.Empty == inst)
            {
                throw new ArgumentNullException(instName, instName + " is empty.");
            }
        }

        /// <summary>
        ///  Check to make sure that inst is non null or non white space throws exception otherwise
        /// </summary>
        /// <param name="inst"> instance to check</param>
        /// <param name="instName"> instance name to use for the exception. </param>
        /// <exception cref="ArgumentNullException">When argument is null or empty</exception>
        public static void CheckForEmptyString(string inst, string instName)
        {
            if (string.IsNullOrWhiteSpace(inst))
            {
                throw new ArgumentNullException(instName, instName + " is a null or empty string.");
            }
        }

        /// <summary>
        ///  Check to ensure that inst is non null, throws exception otherwise
        /// </summary>
        /// <param name="inst"> instance to check</param>
        /// <param name="instName"> instance name to use for the exception</param>
        /// <exception cref="ArgumentNullException">When argument is null</exception>
        public static void CheckForNullArgument(object inst, string instName)
        {
            if (inst == null)
            {
                throw (new ArgumentNullException(instName, instName + " is null."));
            }
        }

        /// <summary>
        ///  Check to ensure that inst is in utc, throws exception otherwise
        /// </summary>
        /// <param name="inst"> instance to check</param>
        /// <param name="instName"> instance name to use for the exception</param>
        /// <exception cref="ArgumentException">When argument is not in utc</exception>
        public static void CheckForUtcDateTime(DateTime inst, string instName)
        {
            if (inst.Kind != DateTimeKind.Utc)
            {
                throw new ArgumentException(instName + " is not specified in the UTC timezone.", instName);
            }
        }

        /// <summary>
        /// Check to ensure that inst is non null and empty, throws exception otherwise
        /// </summary>
        /// <param name="inst">Array to check</param>
        /// <param name="instName">Array name to use for the exception</param>
        /// <exception cref="ArgumentNullException">When argument is null</exception>
        /// <exception cref="ArgumentException">When argument is empty</exception>
        public static void CheckForNullOrEmptyArray(Array inst, string instName)
        {
            if (inst == null)
            {
                throw new ArgumentNullException(instName, instName + " is null.");
            }

            if (inst.Length == 0)
            {
                throw new ArgumentException(instName + " is empty.", instName);
            }
        }

        /// <summary>
        /// Checks to see if the port number is valid.
        /// Does not check for system port restrictions.
        /// </summary>
        /// <param name="inst">Port to check</param>
        /// <param name="instName">Port name to use for the exception</param>
        public static void CheckForValidPortNumber(int inst, string instName)
        {
            if (inst < ushort.MinValue || inst > ushort.MaxValue)
            {
                throw new ArgumentOutOfRangeException(instName, instName + " is not a valid port number. " + $"The port number should be between 0 and {ushort.MaxValue}. The current port number is {inst}.");
            }
        }

        /// <summary>
        /// Check to ensure that inst is non null and empty, throws exception otherwise
        /// </summary>
        /// <param name="inst">Enumerable to check</param>
        /// <param name="instName">Enumerable name to use for the exception</param>
        /// <exception cref="ArgumentNullException">When argument is null or empty</exception>
        public static void CheckForNullOrEmptyEnumerable<T>(IEnumerable<T> inst, string instName)
        {
            if (inst == null)
            {
                throw new ArgumentNullException(instName, instName + " is null.");
            }

            if (!inst.Any())
            {
                throw new ArgumentNullException(instName, instName + " is empty.");
            }
        }
    }
}
