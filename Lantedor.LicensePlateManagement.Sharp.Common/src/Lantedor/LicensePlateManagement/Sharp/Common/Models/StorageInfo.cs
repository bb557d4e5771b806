namespace Lantedor.LicensePlateManagement.Sharp.Common.Models
{
    /// <summary> Summarizes the disk usage of the local SQL database </summary>
    public class StorageInfo
    {
        /// <summary> Gets or sets the disk size of the database in bytes </summary>
        public ulong DbSize { get; set; }

        /// <summary> Gets or sets the maximum size of the database in bytes </summary>
        public ulong MaxDbSize { get; set; }

        /// <summary> Gets or sets the number of reads stored in the database </summary>
        public int NbOfReads { get; set; }
    }
}
