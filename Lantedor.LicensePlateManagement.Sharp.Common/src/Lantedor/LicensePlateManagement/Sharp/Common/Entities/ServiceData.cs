/*
 * Pairs a service's internal and display names with its current ServiceStatus.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    public class ServiceData
    {
        #region Properties

        public string DisplayName { get; set; }

        public string ServiceName { get; set; }

        public ServiceStatus ServiceStatus { get; set; }

        #endregion
    }
}
