using System;

namespace Lantedor.LicensePlateManagement.PlateReader
{
    /// <summary>
    /// IDiscovery
    /// </summary>
    internal interface IDiscovery : IDisposable
    {
        #region Methods

        /// <summary>
        /// StartListening
        /// </summary>
        void StartListening();

        #endregion
    }
}
