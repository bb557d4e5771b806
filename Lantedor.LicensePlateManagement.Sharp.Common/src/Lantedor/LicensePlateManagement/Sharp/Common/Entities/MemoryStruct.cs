/*
 * Holds free and total space for one named memory area and derives the percentage in use.
 */
namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    public class MemoryStruct
    {
        #region Constructor

        public MemoryStruct()
        {
            Name = string.Empty;
        }

        #endregion Constructor

        #region Properties

        public long FreeSpace { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Calculate how much memory is in use
        /// </summary>
        /// <returns>The percentage used.</returns>
        public double RatioUsed
        {
            get
            {
                // A zero total returns 0 instead of dividing by zero.
                if (TotalSpace == 0)
                    return 0;

                // Multiplying by 100d turns the value into a double before the division; for
                // example, total 200 and free 50 give (150 * 100) / 200 = 75 percent.
                return ((TotalSpace - FreeSpace) * 100d) / TotalSpace;
            }
        }

        public long TotalSpace { get; set; }

        #endregion Properties
    }
}
