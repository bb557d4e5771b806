namespace Lantedor.LicensePlateManagement.Protocol.Common.Extensions
{
    #region Usings

    using System;

    #endregion

    /// <summary>
    /// Provides helpers as extensions for a <see cref="Guid"/>.
    /// </summary>
    public static class GuidExtensions
    {
        #region Constants

        private const int GuidLogLength = 8;

        #endregion

        #region Public methods

        /// <summary>
        /// Gets the name that represents a GUID for a log file.
        /// </summary>
        /// <param name="guid">The guid to use.</param>
        /// <returns>The string of the GUID.</returns>
        public static string ToLog(this Guid guid)
        {
            return guid.ToString().ToLowerInvariant().Substring(0, GuidLogLength);
        }

        #endregion
    }
}
