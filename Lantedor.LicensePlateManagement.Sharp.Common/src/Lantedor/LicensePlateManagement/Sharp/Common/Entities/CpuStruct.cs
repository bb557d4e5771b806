/*
 * Holds one processor's usage value and name, used both per core and for the total in
 * SystemPerformance.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    /// <summary>
    /// Represents the processor information.
    /// </summary>
    public class CpuStruct
    {
        #region Public Properties

        public double CpuUsage { get; set; }

        public string Name { get; set; }

        #endregion

        #region Constructor

        public CpuStruct()
        {
            // Name starts empty rather than null.
            Name = string.Empty;
        }

        #endregion
    }
}
