/*
 * Describes one diagnostic source by name, with active and selected flags and an expiry time.
 */
using System;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    /// <summary>
    /// This class hold informations related to a diagnostic source.
    /// </summary>
    public class LogSource
    {
        #region Properties

        public DateTime ExpiresOn { get; set; }

        public bool IsActive { get; set; }

        public bool IsSelected { get; set; }

        public string Name { get; set; }

        #endregion
    }
}
